namespace TORTELIO.Storage.Server.Contracts.Models.Auth
{
    /// <summary>
    /// Life state of a stored object such as a customer; stored as its number (Active = 1 as in
    /// CustomerStatus).
    /// </summary>
    public enum ObjectStatus
    {
        Deleted = -1,
        Active = 1,
        AwaitsActivation = 2,
    }
}
