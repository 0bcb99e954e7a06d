using TORTELIO.Storage.Server.Contracts.Entities;
using Dapper;
using TORTELIO.Storage.Server.Dal.Groups;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Dal.Impl.Groups
{
	/// <summary>
	/// Holds one row of group types: a numeric Id and its Name.
	/// </summary>
	public sealed class GroupTypeEntity
	{
		public int Id {get;set;}

		public string Name {get;set;}
	}
	
	/// <summary>
	/// Adds no members of its own; it only binds the base repository to the storage server
	/// connection.
	/// </summary>
	public class GroupTypeRepository : RepositoryBase, IGroupTypeRepository
	{
		public GroupTypeRepository() : base (ConstsRepositories.R7StorageServerConnection)
        {

		}
	}
}
