
/*
 * Declares no members, so implementing it requires nothing at all.
 */
namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectWorkflowRepository
    {
    }
}
