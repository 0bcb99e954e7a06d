/*
 * Repository for project workflow data, bound to the R7StorageServerConnection database through
 * RepositoryBase. It declares only a constructor and adds no queries.
 */
namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
    using Dapper;

    using TORTELIO.Storage.Server.Dal;
    using TORTELIO.Storage.Server.Dal.Projects;
    using TORTELIO.Storage.Server.Contracts.Projects;

    public sealed class ProjectWorkflowRepository : RepositoryBase, IProjectWorkflowRepository
    {
        public ProjectWorkflowRepository (IConnectionProvider connectionProvider) : base (connectionProvider, ConstsRepositories.R7StorageServerConnection) { }
    }
}
