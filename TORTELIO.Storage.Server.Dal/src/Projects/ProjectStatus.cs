/*
 * Project lifecycle states; Deleted is -1, below InActive and Active.
 */
namespace TORTELIO.Storage.Server.Dal.Projects
{
    public enum ProjectStatus
    {
        Deleted = -1,
        InActive = 0,
        Active = 1
    }
}
