/*
 * Deleted is -1, so default(ClientApplicationStatus) is Active = 0.
 */
namespace TORTELIO.Storage.Server.Dal.ClientApplications
{
    public enum ClientApplicationStatus
    {
        Deleted = -1,

        Active = 0,

        Actual = 1,
    }
}
