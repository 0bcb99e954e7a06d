/*
 * Defines the Id/Name group type row and a repository that saves it and lists types by customer.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using Dapper;
using TORTELIO.Storage.Server.Dal.Groups;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Dal.Impl.Groups
{
	public sealed class GroupTypeEntity
	{
		public int Id {get;set;}

		public string Name {get;set;}
	}
	
	public class GroupTypeRepository : RepositoryBase, IGroupTypeRepository
	{
		public GroupTypeRepository() : base (ConstsRepositories.R7StorageServerConnection)
        {

		}

		/// <summary>
		/// An Id of 0 marks a new type, which is inserted and given its identity. Any other Id
		/// updates Name on that row and does nothing if no row has that Id.
		/// </summary>
		public GroupTypeEntity Save(GroupTypeEntity item)
		{
			using (var db = GetConnection())
			{
				if (item.Id == 0)
					item.Id = db.ExecuteScalar<int>("INSERT INTO [dbo].[GroupTypes]([Name]) VALUES(@Name); SELECT CAST(SCOPE_IDENTITY() AS int);", new { item.Name });
				else
					db.Execute("UPDATE [dbo].[GroupTypes] SET [Name] = @Name WHERE [Id] = @Id", new { item.Name, item.Id });
			}
			return item;
		}

		public System.Collections.Generic.List<GroupTypeEntity> Get(int customerId)
		{
			// Reads only Id and Name, filtered on the CustomerId column.
			using (var db = GetConnection())
				return System.Linq.Enumerable.ToList(db.Query<GroupTypeEntity>("SELECT [Id], [Name] FROM [dbo].[GroupTypes] WHERE [CustomerId] = @customerId", new { customerId }));
		}
	}
}
