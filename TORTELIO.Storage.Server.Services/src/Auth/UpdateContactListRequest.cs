namespace TORTELIO.Storage.Server.Services.Auth
{
    /// <summary>
    /// Body of a contact list update; it carries no fields.
    /// </summary>
    public class UpdateContactListRequest
    {
    }
}
