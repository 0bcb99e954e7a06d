/*
 * Declares a group type with an integer Id and a Name, plus an empty repository interface and a
 * class that only passes the shared connection settings to RepositoryBase.
 */
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Groups
{
    public sealed class GroupTypeEntity
    {

        public int Id { get; set; }
        public string Name { get; set; }

    }
    public interface IGroupTypeRepository
    {
    }
    public class GroupTypeRepository : RepositoryBase, IGroupTypeRepository
    {
        public GroupTypeRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

    }


}
