/*
 * Reads and writes customer rows in the Postgres "Customers" table through Dapper. Each method
 * opens its own connection from the base class and disposes it before returning. Lookups share two
 * column lists: one reads the table alone, the other left-joins the table to itself so each row
 * also carries its parent's title as ParentName. Writes cover inserts that may create a matching
 * realm, field updates, soft deletion through the status column, and moving or reassigning
 * customers, while the counters aggregate roles and users per customer. No state is kept between
 * calls, so the methods can be called in any order.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models.Auth;
using TORTELIO.Storage.Server.Dal.Auth;
using static TORTELIO.Storage.Server.Dal.ConstsRepositories;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using Counter = TORTELIO.Storage.Server.Contracts.Models.CounterContainer<int>;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    public sealed class CustomerRepository : RepositoryBase, ICustomerRepository
    {
        /// <summary>
        /// Plain column list with no join, so ParentName stays unset on customers read through it.
        /// </summary>
        private const string Select = @"SELECT c.""Id"", c.""AuthType"",c.""Status"", c.""Title"", c.""Company"", c.""Description"", c.""CreatedAt"",c.""ParentId"",  c.""IsParentSettings"",  c.""OwnerId"",  c.""Alias"",  c.""Domain"", c.""IsRoot"", c.""RealmId""  FROM public.""Customers"" c ";

        /// <summary>
        /// The self-join supplies the parent's title as ParentName; being a LEFT JOIN it keeps
        /// top-level customers, whose ParentId is null, and gives them a null ParentName.
        /// </summary>
        private const string SelectParent = @"SELECT c.""Id"",c.""AuthType"", c.""Status"", c.""Title"", c.""Company"", c.""Description"", c.""CreatedAt"", c.""ParentId"", cp.""Title"" as ParentName, c.""IsParentSettings"", c.""OwnerId"", c.""Alias"", c.""Domain"", c.""IsRoot"", c.""RealmId"" FROM public.""Customers"" c " +
        @" LEFT JOIN public.""Customers"" cp " +
        @" ON cp.""Id"" = c.""ParentId"" ";

        /// <summary>
        /// The base class receives R7StorageServerConnection, and GetConnection later opens
        /// connections for it.
        /// </summary>
        public CustomerRepository(IConnectionProvider connectionProvider) : base(connectionProvider, R7StorageServerConnection)
        {
        }

        public Customer GetByUserId(long userId)
        {
            // There is no LIMIT and no status filter, so if a user owns several customers
            // QueryFirstOrDefault returns whichever row comes first, deleted ones included; null
            // when the user owns none.
            string sqlQuery = SelectParent + @" WHERE c.""OwnerId"" = :userId";
            using IDbConnection db = GetConnection();
            return db.QueryFirstOrDefault<Customer>(sqlQuery, new { userId });
        }

        public Customer GetByAlias(string alias)
        {
            // Exact, case-sensitive alias match over customers of any status; null when nothing
            // matches.
            string sqlQuery = SelectParent + @" WHERE c.""Alias"" = :alias LIMIT 1";
            using IDbConnection db = GetConnection();
            return db.QueryFirstOrDefault<Customer>(sqlQuery, new { alias });
        }

        public IEnumerable<Customer> List()
        {
            using IDbConnection db = GetConnection();
            // All rows are fetched regardless of status and sorted by Title in memory, not by the
            // database.
            var settings = db.Query<Customer>(Select);
            return settings.OrderBy(x => x.Title);
        }

        public IEnumerable<Customer> Search(string like)
        {
            var wh = new List<string>();
           
            // For a null or empty filter the condition list stays empty, so up to 20 customers of
            // any status come back in no set order.
            if (!string.IsNullOrEmpty(like))
            {
                // Turns the input into a substring pattern, e.g. "acme" becomes "%acme%", which
                // ILIKE matches case-insensitively anywhere in Title.
                like = $"%{like}%";
                wh.Add(@"""Title"" ILIKE :like");
            }

            string sqlQuery =
                @"SELECT c.""Id"", c.""AuthType"",c.""Status"", c.""Title"", c.""Company"", c.""Description"", c.""CreatedAt"",c.""ParentId"",  c.""IsParentSettings"",  c.""OwnerId"",  c.""Alias"",  c.""Domain"", c.""IsRoot"", c.""RealmId""  FROM public.""Customers"" c " +
                $@"  {SqlHelper.GetWhere(wh, " AND ")} LIMIT(20)";

            using IDbConnection db = GetConnection();
            return db.Query<Customer>(sqlQuery, new { like });
        }

        public List<Customer> GetByName(string name, long? parentId)
        {
            var wh = new List<string>();
            // Title is always required. The parent condition is added only when parentId has a
            // value, so ("Sales", null) matches every customer titled Sales under any parent.
            wh.Add(@"c.""Title""=:name");
            if (parentId.HasValue)
            {
                wh.Add(@"c.""ParentId""=:parentId");
            }

            string sqlQuery = SelectParent +
                $@" {SqlHelper.GetWhere(wh, " AND ")}";

            using IDbConnection db = GetConnection();
            return db.Query<Customer>(sqlQuery, new { name, parentId }).ToList();
        }

        public Customer Get(int id)
        {
            // Looks up by primary key over every status; null when the id does not exist.
            string sqlQuery = SelectParent + @" WHERE c.""Id"" = :id LIMIT 1";
            using IDbConnection db = GetConnection();
            return db.QueryFirstOrDefault<Customer>(sqlQuery, new { id });
        }

        public Customer Add(Customer customer)
        {
            string sqlQuery;
            // Only a top-level customer arriving without a realm gets a freshly generated one.
            // Child customers and customers with a preset RealmId are inserted alone, keeping
            // RealmId as passed.
            if (customer.ParentId == null && customer.RealmId == null)
            {
                customer.RealmId = System.Guid.NewGuid();
                // Both statements go in one command, so the realm row is inserted before the
                // customer; the new realm takes the customer's title as its name. RealmId is bound
                // and stored in the customer row, so the realm link is kept.
                sqlQuery =
                @$"INSERT INTO public.""Realms"" (""Id"", ""Name"") VALUES (:RealmId, :Title);" +
                $"INSERT INTO public.\"Customers\"" +
                $@"(""Title"", ""Company"",""ParentId"", ""Status"",""IsParentSettings"",""Alias"",""OwnerId"",""Domain"",""RealmId"") " +
                $"VALUES(:title, :company,:parentId, :status, :isParentSettings,:Alias,:OwnerId,:Domain,:RealmId) RETURNING \"Id\"";
            }
            else
            {
                sqlQuery =
                $"INSERT INTO public.\"Customers\"" +
                $@"(""Title"", ""Company"",""ParentId"", ""Status"",""IsParentSettings"",""Alias"",""OwnerId"",""Domain"",""RealmId"") " +
                $"VALUES(:title, :company,:parentId, :status, :isParentSettings,:Alias,:OwnerId,:Domain,:RealmId) RETURNING \"Id\"";
            }
            
            using IDbConnection db = GetConnection();
            // RETURNING "Id" makes ExecuteScalar yield the generated key, which is written back
            // into the passed object. Status is always stored as Active, whatever the caller set.
            customer.Id = db.ExecuteScalar<int>(sqlQuery, new
            {
                title = customer.Title, 
                company = customer.Company, 
                parentId = customer.ParentId, 
                status = (int)ObjectStatus.Active,
                authType = customer.AuthType == null? (int?)null: (int)customer.AuthType,
                isParentSettings = customer.IsParentSettings,
                customer.Alias,
                customer.OwnerId,
                customer.Domain,
                customer.RealmId,
            });
            // The same instance comes back, now carrying the new Id and, for new top-level
            // customers, the generated RealmId.
            return customer;
        }

        public bool Update(Customer customer)
        {
            // Changes title, alias, domain, company, description and parent only; status, owner,
            // auth type and realm stay as they are. True when a row with the id exists.
            string sqlQuery = @"UPDATE public.""Customers"" SET ""Title"" = :title, ""Alias""=:Alias,""Domain""=:Domain, ""Company"" = :company, ""Description"" = :description, ""ParentId"" = :parentId WHERE ""Id"" = :id";
            using IDbConnection db = GetConnection();
          return db.Execute(sqlQuery, new
            {
                title = customer.Title, 
                company = customer.Company,
                description=customer.Description,
                parentId = customer.ParentId, 
                customer.Id,
                authType = customer.AuthType == null? (int?)null: (int)customer.AuthType,
                customer.Alias,
                ownerId = customer.OwnerId,
              domain=customer.Domain,
            }) > 0;
        }
        /// <summary>
        /// Sets the owner of one customer and returns true when a row with that id was found.
        /// </summary>
        public bool ChangeOwner(long id, long ownerId)
        {
            string sqlQuery = @"UPDATE public.""Customers"" SET ""OwnerId""=:OwnerId  WHERE ""Id"" = :id";
            using IDbConnection db = GetConnection();
            
            return db.Execute(sqlQuery, new
            {
                id,
                ownerId = ownerId
            }) > 0;
        }
        public bool UpdateAuthType(int customerId, CustomerAuthType? type)
        {
            // A null type is stored as SQL NULL, otherwise the enum's integer value.
            string sqlQuery = @"UPDATE public.""Customers"" SET ""AuthType"" = :AuthType  WHERE ""Id"" =:id";
            using IDbConnection db = GetConnection();
            return db.Execute(sqlQuery, new { id = customerId, AuthType = type == null? (int?)null: (int)type }) > 0;
        }

        public bool Delete(int id)
        {
            // Soft delete: the row stays and only its status changes. Status-filtered queries such
            // as the paged List, Count, GetChild, All and IsExists then skip it, while Get,
            // GetByAlias and GetByUserId still return it.
            string sqlQuery = $@"Update public.""Customers"" SET ""Status"" = {(int)ObjectStatus.Deleted} WHERE ""Id"" = :id";
            using IDbConnection db = GetConnection();
            return db.Execute(sqlQuery, new { id }) > 0;
        }

        public IEnumerable<Customer> List(string like, int count, int offset)
        {
            string addWhere = string.Empty;
            // This filter matches Company, whereas Search matches Title.
            if (!string.IsNullOrEmpty(like))
            {
                addWhere = @" AND c.""Company"" Ilike :like ";
            }

            // When like is empty the pattern becomes "%%", but it is bound without being
            // referenced because addWhere stays empty.
            string likeStr = $"%{like}%";

            // Ordering by Id gives a stable page order: offset 40 with count 20 returns the 41st
            // to 60th active matching customers.
            string sqlQuery = $"{SelectParent} " +
                              $@" WHERE c.""Status"" = {(int)ObjectStatus.Active} {addWhere} ORDER BY c.""Id"" ASC OFFSET :offset ROWS FETCH NEXT :count ROWS ONLY";

            using IDbConnection db = GetConnection();

            return db.Query<Customer>(sqlQuery, new { count, offset, like = likeStr });
        }

        /// <summary>
        /// Applies the same status and company filter as the paged List, so the two together give a
        /// page and its total.
        /// </summary>
        public int Count(string like)
        {
            string addWhere = string.Empty;
            if (!string.IsNullOrEmpty(like))
            {
                addWhere = @" AND c.""Company"" Ilike :like ";
            }

            string likeStr = $"%{like}%";

            string sqlQuery = $"SELECT Count(*) FROM public.\"Customers\" c " +
                              $@" WHERE c.""Status"" = { (int)ObjectStatus.Active} {addWhere}";

            using IDbConnection db = GetConnection();

            return db.QueryFirst<int>(sqlQuery, new { like = likeStr });
        }

        /// <summary>
        /// True when an active customer already has this company name. Passing id excludes that
        /// customer, so re-saving a customer does not collide with itself.
        /// </summary>
        public bool IsExists(string company, int? id = null)
        {
            string sqlQuery;

            string addWhere = string.Empty;
            if (id.HasValue)
            {
                addWhere = @" AND ""Id"" <> :id ";
            }
            sqlQuery = $@"SELECT ""Id"" FROM public.""Customers"" WHERE ""Status"" = {(int)ObjectStatus.Active} AND ""Company"" = @company {addWhere} LIMIT 1";

            using IDbConnection db = GetConnection();
            return db.Query(sqlQuery, new { company, id }).Any();
        }

        public IEnumerable<Counter> RolesCount(IEnumerable<int> customerIds)
        {
            // Materialises the ids once so they are not enumerated twice; an empty input returns
            // an empty list without touching the database.
            var enumerable = customerIds as int[] ?? customerIds.ToArray();
            if (!enumerable.Any())
            {
                return new List<Counter>(0);
            }

            // Integer ids are written as text straight into the IN list. Each result row pairs a
            // customer id (Entity) with its role count; customers with no roles are absent rather
            // than reported as zero.
            string sqlQuery = @"SELECT Count(*) as Count, ""CustomerId"" as Entity FROM public.""Roles"" " +
                              @" WHERE ""CustomerId"" IN (" + enumerable.ToInJoin(x => x.ToString()) + @") GROUP BY ""CustomerId""";
            using IDbConnection db = GetConnection();
            return db.Query<Counter>(sqlQuery);
        }

        public IEnumerable<Counter> UsersCount(IEnumerable<int> customerIds)
        {
            var enumerable = customerIds as int[] ?? customerIds.ToArray();
            if (!enumerable.Any())
            {
                return new List<Counter>(0);
            }

            // Counts only users that are active or awaiting activation; as with roles, customers
            // without such users do not appear.
            string sqlQuery = $@"SELECT Count(*) as Count, ""CustomerId"" as Entity FROM public.""Users"" " +
                              $@" WHERE ""CustomerId"" IN ({enumerable.ToInJoin(x => x.ToString())}) AND ""Status"" IN ({(int)ObjectStatus.Active},{(int)ObjectStatus.AwaitsActivation}) GROUP BY ""CustomerId""";
            using IDbConnection db = GetConnection();
            return db.Query<Counter>(sqlQuery);
        }

        public IEnumerable<Customer> GetChild(int customerId)
        {
            // Direct children only, and only active ones; deeper descendants come from
            // GetFullChild.
            string sqlQuery = SelectParent +
                $@"  WHERE c.""ParentId"" =  :customerId AND c.""Status"" = {(int)ObjectStatus.Active}";
            using IDbConnection db = GetConnection();
            return db.Query<Customer>(sqlQuery, new { customerId });
        }

        public IEnumerable<Customer> All()
        {
            // Every active customer with its parent's title, in no set order.
            string sqlQuery = SelectParent +
                $@" WHERE c.""Status"" = {(int)ObjectStatus.Active}";
            using IDbConnection db = GetConnection();
            return db.Query<Customer>(sqlQuery);
        }

        public IEnumerable<Customer> GetFullChild(int customerId)
        {
            using IDbConnection db = GetConnection();
            // The recursive CTE starts from the customer itself, whatever its status, and
            // repeatedly adds active children of rows already found. With A→B→C all active and
            // A→D(deleted)→E, the result is A, B and C; E is unreachable. Only the nine listed
            // columns are filled.
            return db.Query<Customer>(
                $@"WITH RECURSIVE ret AS(" +
                $@"SELECT * FROM public.""Customers""  WHERE  ""Id"" = :customerId " +
                $@"UNION ALL " +
                $@"SELECT t.* FROM  public.""Customers"" t INNER JOIN ret r ON t.""ParentId"" = r.""Id"" and t.""Status""={(int)ObjectStatus.Active}) SELECT c.""Id"",c.""AuthType"", c.""Status"", c.""Title"", c.""Company"", c.""Description"", c.""CreatedAt"", c.""ParentId"", c.""IsParentSettings"" FROM ret c",
                new { customerId });
        }

        public void SetParentSettings(int customerId, bool set)
        {
            using IDbConnection db = GetConnection();
            // Sets the flag without reporting whether a row matched.
            db.Execute(
                $@"UPDATE public.""Customers"" SET ""IsParentSettings"" = :set WHERE ""Id"" = :customerId", new {set, customerId});
        }

        public void ChangeParent(int? newParent, IEnumerable<int> ids)
        {
            // When FastAny finds no ids, no statement is sent.
            if (!ids.FastAny())
            {
                return;
            }

            // Every listed customer is moved in one statement; a null newParent makes them
            // top-level.
            string sqlQuery = $@"UPDATE public.""Customers"" SET  ""ParentId"" = :newParent WHERE ""Id"" IN ("
                              + ids.ToInJoin(x => x.ToString()) + ")";

            using IDbConnection db = GetConnection();
            db.Execute(sqlQuery, new { newParent });
        }

        public void ChangeOwner(int customerId, long? ownerId)
        {
            // This overload takes an int customer id and a nullable owner, so a null ownerId
            // clears the owner; no result is returned.
            string sqlQuery = $@"UPDATE public.""Customers"" SET ""OwnerId"" = :ownerId WHERE ""Id"" = :customerId";

            using IDbConnection db = GetConnection();
            db.Query(sqlQuery, new{ customerId, ownerId });
        }
    }
}
