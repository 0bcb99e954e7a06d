/*
 * Declares no queries of its own; it only passes the connection provider and the storage
 * connection name to RepositoryBase.
 */
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Projects;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
	public sealed class ProjectTaskLabelLinkRepository : RepositoryBase, IProjectTaskLabelLinkRepository
	{
		public ProjectTaskLabelLinkRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
			ConstsRepositories.R7StorageServerConnection)
		{

		}
	}
}
