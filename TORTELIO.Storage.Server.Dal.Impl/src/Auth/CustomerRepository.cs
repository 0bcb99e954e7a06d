/*
 * Reads and writes rows of the dbo.Customers table through Dapper, using connections opened by
 * GetConnection from RepositoryBase. Most reads start from one of two shared SELECT prefixes and
 * add a WHERE clause. Parameters go in as anonymous objects, while enum status values and integer
 * id lists are written straight into the SQL text. Deletion is a soft delete that changes Status.
 * Companion queries over dbo.Roles and dbo.Users return per-customer counts, and a recursive query
 * walks a customer's subtree through ParentId.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
    public sealed class CustomerRepository : RepositoryBase, ICustomerRepository
    {
        /// <summary>
        /// Gives the base class the connection constant
        /// ConstsRepositories.R7StorageServerConnection, which GetConnection then uses.
        /// </summary>
        public CustomerRepository()
            : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Plain projection of every customer column, with no parent data and no filter, so it
        /// returns rows of every Status unless a caller adds a condition.
        /// </summary>
        string _select = "SELECT [Id],[AuthType], [Status], [Title], [Company], [Description], [CreatedAt], [ParentId], [IsParentSettings],c.[Alias],c.[OwnerId],c.[Domain] FROM [dbo].[Customers] c with(nolock)";
        /// <summary>
        /// Joins Customers to itself on ParentId to add the parent's Title as ParentName. Because
        /// of the LEFT JOIN, root customers still appear with a null ParentName, and every column
        /// is prefixed with c. because both sides have the same column names.
        /// </summary>
        string _selectParent = "SELECT c.[Id],c.[AuthType], c.[Status], c.[Title], c.[Company], c.[Description], c.[CreatedAt], c.[ParentId], cp.[Title] as ParentName, c.[IsParentSettings],c.[Alias],c.[OwnerId],c.[Domain] FROM [dbo].[Customers] c with(nolock) LEFT JOIN [dbo].[Customers] cp with(nolock) ON cp.Id = c.ParentId ";
        
        

        public Customer GetByUserId(long userId)
        {
            // There is no ORDER BY, so if the user owns several customers, which one
            // FirstOrDefault returns is up to the database. If the user owns none, the result is
            // null.
            var sql = _selectParent + $@" WHERE c.[OwnerId] = @userId";

            using (IDbConnection connection = GetConnection())
                return connection.Query<Customer>(sql, new { userId }).FirstOrDefault();
        }
        public Customer GetByAlias(string alias)
        {
            var sql = _selectParent + $" WHERE c.[Alias] = @alias";

            using (IDbConnection connection = GetConnection())
                return connection.Query<Customer>(sql, new { alias }).FirstOrDefault();
        }
        public IEnumerable<Customer> List()
        {
            // Returns every status, deleted rows included, sorted by Title. Dapper's Query buffers
            // by default, so the rows are read before the connection is disposed.
            var sql = _select + " ORDER BY [Title]";

            using (IDbConnection connection = GetConnection())
                return connection.Query<Customer>(sql);
        }

        public IEnumerable<Customer> Search(string like)
        { 
           // The pattern is built in SQL around a bound parameter, so "ab" matches any Title that
           // contains "ab".
           var whereClausule= "WHERE [Title] like '%' +@like + '%'";
            if (string.IsNullOrEmpty(like))
            {
                // A null or empty term drops the filter completely, and then every customer comes
                // back, whatever its status.
                whereClausule = string.Empty;
            }
            var sql = _select + " " + whereClausule;

            using (IDbConnection connection = GetConnection())
                return connection.Query<Customer>(sql, new { like = like });
        }

       
        public Customer Get(int id)
        {
            var sql = _selectParent + $" WHERE c.[Id] = @id";

            using (IDbConnection connection = GetConnection())
                return connection.Query<Customer>(sql, new { id }).FirstOrDefault();
        }

        public Customer Add(Customer customer)
        {
            // SELECT @@Identity in the same batch returns the new row's identity value, which
            // First() reads back.
            var sql = @"INSERT INTO [dbo].[Customers]([Title], [Company],[ParentId], [Status],[IsParentSettings],[Alias],[OwnerId],[Domain]) VALUES(@title, @company,@parentId, @status,@isParentSettings,@Alias,@OwnerId,@Domain) SELECT @@Identity";

            using (IDbConnection connection = GetConnection())
            {
                // Status is always written as Active, whatever the incoming object holds. The same
                // instance is returned with only its Id filled in.
                customer.Id = connection.Query<int>(sql, new { title = customer.Title, company = customer.Company, parentId = customer.ParentId, status = (int)CustomerStatus.Active, authType = (int?)customer.AuthType,customer.IsParentSettings, customer.Alias,customer.OwnerId,customer.Domain }).First();
                return customer;
            }
        }

        public bool Update(Customer customer)
        {
            // Only Title, Alias, Domain, Company, Description and ParentId change here. Status,
            // OwnerId, AuthType and IsParentSettings each have their own method.
            var sql = "UPDATE [dbo].[Customers] SET [Title] = @title,[Alias]=@Alias,[Domain]=@Domain, [Company] = @company, [Description] = @description, [ParentId] = @parentId WHERE [Id] = @id";
            using (IDbConnection connection = GetConnection())
            {
                connection.Query(sql, new { title = customer.Title, company = customer.Company, description = customer.Description, parentId=customer.ParentId, authType = (int?)customer.AuthType, id = customer.Id, Alias = customer.Alias,ownerId=customer.OwnerId,customer.Domain });
                // Returns true even when no row matches the Id, because the affected-row count is
                // never read.
                return true;
            }
        }

        /// <summary>
        /// Gets the customer by name
        /// </summary>
        /// <returns>The customers with that name.</returns>
        /// <param name="name">Customer name.</param>
        /// <param name="parentId">Parent Id</param>
        public List<Customer> GetByName(string name, long? parentId)
        {
            // Title must always match. When parentId is given, SqlHelper.GetWhere joins it with
            // AND so the match is limited to that parent's direct children. Otherwise names are
            // matched across the whole tree.
            var criteria = new List<string> { "c.[Title]=@name" };

            if (parentId.HasValue)
                criteria.Add("c.[ParentId]=@parentId");
            var sql = _selectParent + " " + SqlHelper.GetWhere(criteria, " AND ");
            using (var connection = GetConnection())
                return connection.Query<Customer>(sql, new { name, parentId }).ToList();
        }

        public bool ChangeOwner(long id,long ownerId)
        {
            var sql = "UPDATE [dbo].[Customers] SET [OwnerId] = @OwnerId WHERE [Id] = @id";
            using (IDbConnection connection = GetConnection())
            {
                connection.Query(sql, new
                {
                    OwnerId = ownerId,
                    id=id
                });
                // Always true: the result of the UPDATE is not inspected.
                return true;
            }
        }
        public bool UpdateAuthType(int customerId, CustomerAuthType? type)
        {
            var sql = "UPDATE [dbo].[Customers] SET [AuthType] = @AuthType   WHERE [Id] = @id";
            using (IDbConnection connection = GetConnection())
            {
                connection.Query(sql, new
                {
                    id = customerId,
                    AuthType = (int?)type
                });
                return true;
            }
        }

        public bool Delete(int id)
        {
            // Soft delete: the row stays in the table, and its Status is set to the Deleted value,
            // which is written into the SQL as an integer.
            var sql = string.Format("Update [dbo].[Customers] SET Status = {0} WHERE Id = @id", (int)Contracts.Models.Auth.ObjectStatus.Deleted);
            using (IDbConnection connection = GetConnection())
            {
                connection.Query(sql, new { id });
                return true;
            }
        }

        public IEnumerable<Customer> List(string like, int count, int offset)
        {
            var option = string.Empty;
            if (!string.IsNullOrEmpty(like))
            {
                // This filters on Company, while Search filters on Title.
                option = " AND c.Company like @like ";
            }
            // OFFSET/FETCH needs the ORDER BY. With offset 20 and count 10, the query returns the
            // 21st to 30th active customers by ascending Id.
            var sql = _selectParent + $" WHERE c.[Status] = {(int)CustomerStatus.Active} {option} ORDER BY c.[Id] ASC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";

            using (IDbConnection connection = GetConnection())
                return connection.Query<Customer>(sql, new { count, offset, like = "%" + like + "%" });
        }

        public int Count(string like)
        {
            var option = string.Empty;
            if (!string.IsNullOrEmpty(like))
            {
                option = " AND c.Company like @like";
            }
            // Uses the same Active and Company filter as the paged List, so the total it returns
            // matches the pages that List yields.
            var sql = $" SELECT Count(*) FROM [dbo].[Customers] c with(nolock) WHERE c.[Status] = {(int)CustomerStatus.Active} {option}";
            using (IDbConnection connection = GetConnection())
                return connection.QueryFirst<int>(sql, new { like = "%" + like + "%" });
        }

        public bool IsExists(string company, int? id = default)
        {
            var option = string.Empty;
            if (id.HasValue)
            {
                // Passing the customer's own Id keeps its own row from counting as a duplicate.
                // For example, IsExists("Acme", 5) is false when row 5 is the only active "Acme".
                option = " AND Id <> @id ";
            }
            var sql = $"SELECT Top 1 Id FROM [dbo].[Customers] WHERE Status = {(int)CustomerStatus.Active} AND  Company = @company {option}";
            using (var connection = GetConnection())
                return connection.Query(sql, new { company, id }).Any();
        }

        public IEnumerable<CounterContainer<int>> RolesCount(IEnumerable<int> customerIds)
        {
            // The ids are materialized once so that the emptiness check and the IN list do not
            // enumerate the source twice.
            var ids = customerIds as int[] ?? customerIds.ToArray();
            if (!ids.Any())
            {
                // The early return avoids sending an empty IN () list, which SQL Server rejects.
                return new List<CounterContainer<int>>(0);
            }
            
            // GROUP BY only returns groups that have rows, so a customer with no roles is missing
            // from the result instead of appearing with a zero count.
            var sql = $"SELECT Count(*) as Count, CustomerId as Entity FROM [dbo].[Roles] with(nolock) WHERE CustomerId IN ({ids.ToInJoin(x => x.ToString())}) GROUP BY CustomerId";
            using (var connection = GetConnection())
                return  connection.Query<CounterContainer<int>>(sql);
        }

        public IEnumerable<CounterContainer<int>> UsersCount(IEnumerable<int> customerIds)
        {
            if (!customerIds.Any())
            {
                return new List<CounterContainer<int>>(0);
            }
            // Only users with Active or Ban status are counted. As with RolesCount, customers with
            // no such users are left out.
            var sql = $"SELECT Count(*) as Count, CustomerId as Entity FROM [dbo].[Users] with(nolock) WHERE CustomerId IN ({customerIds.ToInJoin(x => x.ToString())}) AND Status IN ({(int)UserStatus.Active},{(int)UserStatus.Ban}) GROUP BY CustomerId";
            using (var connection = GetConnection())
                return  connection.Query<CounterContainer<int>>(sql);
        }

        public IEnumerable<Customer> GetChild(int customerId)
        {
            // Only direct, active children are returned. Grandchildren need GetFullChild.
            var sql = $"{_selectParent}  WHERE c.[ParentId] =  @customerId AND c.Status ={(int)CustomerStatus.Active}";
            using (var connection = GetConnection())
                return connection.Query<Customer>(sql, new {customerId});
        }

        public IEnumerable<Customer> All()
        {
            // Unlike List(), this returns only active customers and includes the parent's name.
            var sql = _selectParent + $" WHERE c.[Status] = {(int)CustomerStatus.Active}";
            using (var connection = GetConnection())
                return connection.Query<Customer>(sql);
        }

        public IEnumerable<Customer> GetFullChild(int customerId)
        {
            // The recursive CTE starts with the customer itself, whatever its status, and then
            // repeatedly adds rows whose ParentID points at rows already found. Descendants are
            // followed only through rows whose Status equals 1. Alias, OwnerId, Domain and
            // ParentName are not selected, so they stay at their defaults on the returned objects.
            var sql = @"WITH ret AS(SELECT  * FROM [dbo].[Customers] WHERE   ID = @customerId UNION ALL SELECT  t.* FROM    [dbo].[Customers] t INNER JOIN ret r ON t.ParentID = r.ID and t.Status=1) SELECT  c.[Id],c.[AuthType], c.[Status], c.[Title], c.[Company], c.[Description], c.[CreatedAt], c.[ParentId], c.[IsParentSettings] FROM ret c";
            using (var connection = GetConnection())
                return connection.Query<Customer>(sql, new { customerId });
        }

        public void SetParentSettings(int customerId, bool set)
        {
            var sql = "UPDATE [dbo].[Customers] SET [IsParentSettings] = @set WHERE [Id] = @customerId";
            using (var connection = GetConnection())
                connection.Query(sql, new { set, customerId });
        }

        /// <summary>
        /// A null ownerId clears the owner.
        /// </summary>
        public void ChangeOwner(int customerId, long? ownerId)
        {
            // Execute runs the UPDATE without reading rows. This overload takes an int id and a
            // nullable owner, unlike the bool-returning ChangeOwner.
            using (var connection = GetConnection())
                connection.Execute("UPDATE [dbo].[Customers] SET [OwnerId] = @ownerId WHERE [Id] = @customerId", new { customerId, ownerId });
        }

        public void ChangeParent(int? newParent, IEnumerable<int> ids)
        {
            // No ids means no query at all, which also avoids an empty IN list.
            if(!ids.FastAny())
                return;

            // The ids are written into the SQL as integer text, while newParent is bound as a
            // parameter. A null newParent turns every listed customer into a root.
            var sql = $"UPDATE [dbo].[Customers] SET  [ParentId] = @newParent WHERE [Id] IN ({ids.ToInJoin(x => x.ToString())})";
            using (var connection = GetConnection())
                connection.Query(sql, new { newParent = newParent });
        }
    }
}
