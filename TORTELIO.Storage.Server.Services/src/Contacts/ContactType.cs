namespace TORTELIO.Storage.Server.Contracts.Models.Enums
{
    /// <summary>
    /// Kind of a contact's detail.
    /// </summary>
    public enum ContactType
    {
        Phone
    }
}
