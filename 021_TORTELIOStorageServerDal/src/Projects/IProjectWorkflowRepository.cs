using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Dal.Projects
{
    public interface IProjectWorkflowRepository
    {
    }
}
