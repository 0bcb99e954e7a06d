/*
 * Searches user profiles in PostgreSQL, both to count matches and to return a sorted, paged list.
 * GetConditions turns a ProfileUserConditions into SQL predicates. GetCount and GetList each add
 * the free-text predicate and join Users to Contacts, the latest access-token time, user metrics
 * and quotas, so every alias a predicate names exists. Both pass the same named parameters, so any
 * placeholder GetConditions emits has a value. GetList also builds ORDER BY and LIMIT/OFFSET, then
 * fills each returned user's Roles through the role service.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Profile;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Profile.Entities;
using User = TORTELIO.Storage.Server.Contracts.Models.User;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Profile
{
    public class ProfileUsersRepository : RepositoryBase, IProfileUsersRepository
    {
        /// <summary>
        /// Used only by GetList, to attach roles to each returned user.
        /// </summary>
        IRoleService _roleService;

        public ProfileUsersRepository(IConnectionProvider connectionProvider, IRoleService roleService) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
            _roleService = roleService;
        }

        /// <summary>
        /// Получить количество пользователей по запросу
        /// </summary>
        public int GetCount(ProfileUserConditions request)
        {
            var conditions = GetConditions(request);
            var query = string.Empty;
            // The search text is wrapped in percent signs so ILIKE matches it anywhere, ignoring
            // case; "ivan" becomes "%ivan%". It matches login, name, or the contact's full name,
            // email or phone. With no search text, query stays empty and no predicate refers to
            // it.
            if (!string.IsNullOrWhiteSpace(request.Query))
            {
                query = "%" + request.Query + "%";
                conditions.Add("(u.\"Login\" ILIKE :query OR u.\"Name\" ILIKE :query OR u.\"Login\" ILIKE :query OR u.\"ContactId\" IN (SELECT \"Id\" FROM public.\"Contacts\" c WHERE c.\"FullName\" ILIKE :query OR c.\"Email\" ILIKE :query OR c.\"PhoneNumber\" ILIKE :query))");
            }

            // The LEFT JOINs supply the aliases act, um and q that the date, quota and memory
            // predicates refer to, and keep users with no tokens or metrics.
            string sql = $@"
	SELECT Count(*) 
	FROM public.""Users"" u 
	INNER JOIN public.""Contacts"" c ON c.""Id""=u.""ContactId""    
	LEFT JOIN (SELECT ""UserId"", MAX(""Timestamp"") as ""LastVisitDate"" " +
" FROM public.\"AccessTokens\" GROUP BY \"UserId\") act ON act.\"UserId\" = u.\"Id\" " +
" LEFT JOIN public.\"UserMetrics\" um ON um.\"UserId\" = u.\"Id\" " +
" LEFT JOIN public.\"UserQuotas\" q ON q.\"Id\" = um.\"QuotaId\" \t" +
	SqlHelper.GetWhere(conditions);
            using (var connection = GetConnection())
            {
                // The parameter set matches GetList's, so both queries accept any predicate
                // GetConditions returns.
                return connection.QuerySingle<int>(sql, new
                {
                    query,
                    request.BirtdateFrom,
                    request.BirtdateTo,
                    request.DateOfCreateFrom,
                    request.DateOfCreateTo,
                    request.LastVisitDateFrom,
                    request.LastVisitDateTo,
                    request.UsingQuotaSizeFrom,
                    request.UsingQuotaSizeTo
                });

            }

        }

        /// <summary>
        /// Получить список пользователей по запросу
        /// </summary>
        public List<ProfileUserData> GetList(ProfileUserConditions request)
        {
            var limit = string.Empty;
            // A Count of zero returns every match; Count 20 with Offset 40 appends " LIMIT 20
            // OFFSET 40", the third page of twenty.
            if (request.Count != 0)
            {
                limit += $" LIMIT {request.Count} OFFSET {request.Offset}";
            }

            var conditions = GetConditions(request);
            var query = string.Empty;
            if (!string.IsNullOrWhiteSpace(request.Query))
            {
                query = "%" + request.Query + "%";
                conditions.Add("(u.\"Login\" ILIKE :query OR u.\"Name\" ILIKE :query OR u.\"Login\" ILIKE :query OR u.\"ContactId\" IN (SELECT \"Id\" FROM public.\"Contacts\" c WHERE c.\"FullName\" ILIKE :query OR c.\"Email\" ILIKE :query OR c.\"PhoneNumber\" ILIKE :query))");
            }


            // Each sort field maps to a column of one of the joined aliases, and any other value
            // sorts by the contact's full name. CustomerName uses ct, which only this query joins.
            var orderField = "c.\"FullName\"";
            switch (request.SortField)
            {
                case ProfileSortField.Login:
                    orderField = "u.\"Login\"";
                    break;
                case ProfileSortField.CustomerName:
                    orderField = "ct.\"Title\"";
                    break;
                case ProfileSortField.Type:
                    orderField = "c.\"Type\"";
                    break;
                case ProfileSortField.Email:
                    orderField = "c.\"Email\"";
                    break;
                case ProfileSortField.PhoneNumber:
                    orderField = "c.\"PhoneNumber\"";
                    break;
                case ProfileSortField.DateOfBirth:
                    orderField = "c.\"BirthDate\"";
                    break;
                case ProfileSortField.DateOfCreate:
                    orderField = "u.\"Timestamp\"";
                    break;
                case ProfileSortField.LastVisitDate:
                    orderField = "act.\"LastVisitDate\"";
                    break;
                case ProfileSortField.UserStatus:
                    orderField = "u.\"Status\"";
                    break;
                case ProfileSortField.QuotaName:
                    orderField = "q.\"Name\"";
                    break;
                case ProfileSortField.QuotaSize:
                    orderField = "q.\"Size\"";
                    break;
                case ProfileSortField.UsingQuotaSize:
                    orderField = "um.\"UsedMemory\"";
                    break;
                default:
                    orderField = "c.\"FullName\"";
                    break;
            }
            // Sorting is ascending unless SortOrder equals SortMode.Desc as an int; null or any
            // other value keeps ASC.
            var orderValue = "ASC";
            if (request.SortOrder != null)
            {
                if (request.SortOrder == (int)SortMode.Desc)
                {
                    orderValue = "DESC";
                }
            }

            // LastVisitDate is the newest AccessTokens timestamp per user. The aliases
            // DateOfCreate, QuotaName and QuotaSize let those columns map onto ProfileUserData by
            // name. Users with no tokens or metrics get null in those columns.
            var sql = "SELECT u.\"Id\", u.\"CustomerId\", u.\"ContactId\", u.\"Login\", u.\"Name\", c.\"FirstName\", " +
                      "c.\"Surname\", c.\"MiddleName\", c.\"Email\", c.\"Type\", c.\"Json\", u.\"Status\", c.\"FullName\",c.\"BirthDate\", " +
                      "c.\"PhoneNumber\", c.\"AddressId\" , u.\"Timestamp\" as DateOfCreate ,act.\"LastVisitDate\", " +
                      "q.\"Name\" as QuotaName, q.\"Size\" as QuotaSize,um.\"UsedMemory\",c.\"IsConfirmed\", u.\"PhotoId\" " +
                      " FROM public.\"Users\" u " +
                      " INNER JOIN public.\"Contacts\" c ON c.\"Id\"= u.\"ContactId\"" +
                      " INNER JOIN public.\"Customers\" ct ON ct.\"Id\" = u.\"CustomerId\" " +
                      " LEFT JOIN ( SELECT \"UserId\", MAX(\"Timestamp\") as \"LastVisitDate\" FROM public.\"AccessTokens\" GROUP BY \"UserId\") act ON act.\"UserId\" = u.\"Id\"  " +
                      " LEFT JOIN public.\"UserMetrics\" um ON um.\"UserId\" = u.\"Id\"  " +
                      " LEFT JOIN public.\"UserQuotas\" q ON q.\"Id\" = um.\"QuotaId\"  " +
                      "\r\n\t " +
                      SqlHelper.GetWhere(conditions) +
                      $" ORDER BY {orderField} {orderValue}" +
                      " " + limit + "";


            using (var connection = GetConnection())
            {
                var users = connection.Query<ProfileUserData>(sql,
                    new
                    {
                        query,
                        request.BirtdateFrom,
                        request.BirtdateTo,
                        request.DateOfCreateFrom,
                        request.DateOfCreateTo,
                        request.LastVisitDateFrom,
                        request.LastVisitDateTo,
                        request.UsingQuotaSizeFrom,
                        request.UsingQuotaSizeTo
                    }).ToList();

                // Each user gets a role-service call with a User holding only Id and CustomerId,
                // so a page of N users makes N extra calls.
                if (users.FastAny())
                {
                    foreach (var user in users)
                    {
                        user.Roles = _roleService.GetByUser(new User()
                        {
                            Id = user.Id,
                            CustomerId = user.CustomerId
                        }).ToList();
                    }
                }

                return users;

            }

        }

        /// <summary>
        /// Id lists are written into the SQL as ToInJoin text, while date and size bounds stay
        /// named parameters bound by the callers. With no statuses given, the status predicate
        /// still applies, using 1 and -2. The list is passed whole to SqlHelper.GetWhere.
        /// </summary>
        private List<string> GetConditions(ProfileUserConditions request)
        {

            List<string> conditions = new List<string>();
            if (request.CustomerIds.FastAny())
            {
                conditions.Add("u.\"CustomerId\" IN (" + request.CustomerIds.ToInJoin(x => x.ToString()) + ")");
            }

            if (request.UserStatuses.FastAny())
            {
                conditions.Add("u.\"Status\" IN (" + request.UserStatuses.ToInJoin(x => x.ToString()) + ")");
            }
            else
            {
                conditions.Add("u.\"Status\" IN (1,-2)");
            }

            if (request.Roles.FastAny())
            {
                // When Roles is given, the user needs at least one relation to any listed role.
                conditions.Add(
                    $"EXISTS (SELECT \"Id\" FROM public.\"RoleUserRelations\" rur WHERE rur.\"UserId\" = u.\"Id\" AND rur.\"RoleId\" IN ({request.Roles.ToInJoin(x => x.ToString())}) LIMIT 1)");
            }

            if (request.PositionIds.FastAny())
            {
                // PositionIds are compared with the UserPositions row Id; the supervisor filter
                // below compares ParentUserId on the same table.
                conditions.Add(
                    $"EXISTS ( SELECT up.\"Id\" FROM public.\"UserPositions\" up WHERE up.\"UserId\" = u.\"Id\" AND up.\"Id\" IN ({request.PositionIds.ToInJoin(x => x.ToString())}) LIMIT 1)");
            }

            if (request.SupervisorIds.FastAny())
            {
                conditions.Add(
                    $"EXISTS ( SELECT up.\"Id\" FROM public.\"UserPositions\" up WHERE up.\"UserId\" = u.\"Id\" AND up.\"ParentUserId\" IN ({request.SupervisorIds.ToInJoin(x => x.ToString())}) LIMIT 1)");
            }

            // Role ids and role customer ids are ORed in one group. With Roles {3} and
            // RoleCustomerIds {7}, the group matches users with role 3 or users of customer 7, and
            // the separate role predicate above still applies too.
            if (request.Roles.FastAny() || request.RoleCustomerIds.FastAny())
            {
                var roleConditions = new List<string>();
                if (request.Roles.FastAny())
                {
                    roleConditions.Add(
                        $"EXISTS(SELECT rur.\"Id\" FROM public.\"RoleUserRelations\" rur WHERE rur.\"UserId\" = u.\"Id\" AND rur.\"RoleId\" IN ({request.Roles.ToInJoin(x => x.ToString())}))");
                }

                if (request.RoleCustomerIds.FastAny())
                {
                    roleConditions.Add("u.\"CustomerId\" IN (" + request.RoleCustomerIds.ToInJoin(x => x.ToString()) + ")");
                }

                conditions.Add($"({string.Join(" OR ", roleConditions)})");
            }

            if (request.UserTypes.FastAny())
            {
                conditions.Add("u.\"Type\" IN (" + request.UserTypes.ToInJoin(x => x.ToString()) + ")");
            }

            if (request.Genders.FastAny())
            {
                conditions.Add("u.\"Gender\" IN (" + request.Genders.ToInJoin(x => x.ToString()) + ")");
            }

            if (request.AddressIds.FastAny())
            {
                conditions.Add("c.\"AddressId\" IN (" + request.AddressIds.ToInJoin(x => x.ToString()) + ")");
            }

            if (request.BirtdateFrom != null)
            {
                // All range bounds are strict: a user born exactly on BirtdateFrom, or created
                // exactly at DateOfCreateTo, is left out.
                conditions.Add("c.\"BirthDate\" > :BirtdateFrom");
            }

            if (request.BirtdateTo != null)
            {
                conditions.Add("c.\"BirthDate\" < :BirtdateTo");
            }

            if (request.DateOfCreateFrom != null)
            {
                conditions.Add("u.\"Timestamp\" > :DateOfCreateFrom");
            }

            if (request.DateOfCreateTo != null)
            {
                conditions.Add("u.\"Timestamp\" < :DateOfCreateTo");
            }

            if (request.LastVisitDateFrom != null)
            {
                // Users with no access tokens have a null LastVisitDate, which fails the
                // comparison, so setting either last-visit bound leaves them out.
                conditions.Add("act.\"LastVisitDate\" > :LastVisitDateFrom");
            }

            if (request.LastVisitDateTo != null)
            {
                conditions.Add("act.\"LastVisitDate\" < :LastVisitDateTo");
            }

            if (request.QuotaIds.FastAny())
            {
                conditions.Add("um.\"QuotaId\" IN (" + request.QuotaIds.ToInJoin(x => x.ToString()) + ")");
            }

            if (request.UsingQuotaSizeFrom != null)
            {
                // UsedMemory comes from the LEFT JOINed metrics, so users without a metrics row
                // are left out whenever a memory bound is set.
                conditions.Add("um.\"UsedMemory\" > :UsingQuotaSizeFrom");
            }

            if (request.UsingQuotaSizeTo != null)
            {
                conditions.Add("um.\"UsedMemory\" < :UsingQuotaSizeTo");
            }

            if (request.SkipIds.FastAny())
            {
                // Removes the listed user ids after all other filters.
                conditions.Add("u.\"Id\" NOT IN (" + request.SkipIds.ToInJoin(x => x.ToString()) + ")");
            }

            return conditions;
        }
    }
}
