/*
 * Stores and reads contact rows in PostgreSQL through Dapper, using one shared column list that
 * left-joins each contact to a user row. Every method that returns contacts skips rows whose State
 * equals the Deleted value, and Delete only sets that state. Save either inserts or updates each
 * contact, generating a Jid and an ExternalId when they are missing. Search builds a list of SQL
 * conditions from the request, joins them with AND, and adds sorting and paging. Each method opens
 * its own connection from the base class and disposes it before returning.
 */
using Dapper;
using Npgsql;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Contacts
{
    public sealed class ContactRepository : RepositoryBase, IContactRepository
    {
        /// <summary>
        /// The LEFT JOIN keeps contacts that have no user, and for them UserId and PhotoId come
        /// back null. A contact linked from several user rows comes back once per user. Callers add
        /// their WHERE clause after the trailing space.
        /// </summary>
        private const string SelectQuery = @"SELECT c.""City"", c.""Company"", c.""Department"",c.""Id"", c.""Type"", c.""Jid"", c.""BirthDate"",c.""Email"",c.""IsConfirmed"",c.""ImportedByUserId"", c.""ImageId"", c.""Login"", c.""Notes"", c.""ArchivedDate"", c.""State"", c.""ExternalId"", c.""PhoneNumber"", u.""Id"" as ""UserId"", u.""PhotoId"" as ""PhotoId"",c.""FullName"",c.""FirstName"",c.""Surname"",c.""MiddleName"",c.""Json"",c.""Address"" FROM public.""Contacts"" AS c  LEFT JOIN public.""Users"" AS u  ON u.""ContactId""=c.""Id"" ";

        /// <summary>
        /// Random source used only by GetNewJidNumber. It is held per repository instance.
        /// </summary>
        private           Random _rnd = new Random();
        /// <summary>
        /// Hands the provider and a fixed connection key to the base class, which supplies
        /// GetConnection.
        /// </summary>
        public ContactRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// A null imageId clears the avatar. The contact's State is not checked, so deleted rows
        /// are updated too.
        /// </summary>
        public void UpdateAvatar(long id, long? imageId)
        {
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(@"update public.""Contacts""  set ""ImageId""=:ImageId WHERE ""Id""= :id", new { id, imageId });
            }
        }

        /// <summary>
        /// Has no paging, so every contact that is not deleted is loaded into memory.
        /// </summary>
        public List<Contact> GetAll()
        {
            using (IDbConnection dbConnection = GetConnection())
            {
                return
                    dbConnection.Query<Contact>(
                        SelectQuery + @" WHERE c.""State"" <> :deleted ",
                        new
                        {
                            deleted = (int)ContactState.Deleted
                        })
                        .ToList();
            }
        }

        /// <summary>
        /// Soft delete: the row stays and only its State changes, so all reads here then skip it.
        /// Union, by contrast, removes the row itself.
        /// </summary>
        public void Delete(long id)
        {
            using IDbConnection dbConnection = GetConnection();
            var query = $@" UPDATE public.""Contacts"" SET ""State""={(int)ContactState.Deleted} WHERE ""Id""=:id";
            dbConnection.Execute(query, new
            {
                id
            }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns null when the id does not exist or the contact is deleted.
        /// </summary>
        public Contact Get(long id)
        {
            using IDbConnection dbConnection = GetConnection();
            var p    = new DynamicParameters();
            p.Add(":id", id);
            p.Add(":deleted", (int)ContactState.Deleted);
            return dbConnection.Query<Contact>(SelectQuery+ @" where c.""Id"" =:id AND c.""State"" <> :deleted", p, commandType: CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// An empty list returns at once, because the SQL text IN() is invalid when there are no
        /// ids.
        /// </summary>
        public List<Contact> Get(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<Contact>();
            }
            using IDbConnection dbConnection = GetConnection();
            var p    = new DynamicParameters();
            // The ids are written into the SQL as literals, so [3, 7] becomes IN(3,7). Only the
            // deleted state is bound as a parameter.
            var idsS = string.Join(",", ids);
            p.Add("deleted", (int)ContactState.Deleted);
            return dbConnection.Query<Contact>(SelectQuery+ @" where c.""Id"" IN(" + idsS + @") AND c.""State"" <>  :deleted", p, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Duplicate phones are removed before they are sent as an array parameter. Phones
        /// are compared as given, with no normalization here.
        /// </summary>
        public List<Contact> GetUsersByPhones(List<string> phones)
        {
            var table = phones.Distinct().ToArray();
            using IDbConnection dbConnection = GetConnection();
            var p = new DynamicParameters();
            p.Add("ids", table);
            p.Add("deleted", (int)ContactState.Deleted);

            // The array is matched with = ANY. Rows come back in database order, not in the order
            // of the phones given.
            return dbConnection
                .Query<Contact>(
                    SelectQuery+
                    @" where c.""PhoneNumber"" = ANY (@ids) AND c.""State"" <> @deleted",
                    p,
                    commandType: CommandType.Text)
                .ToList();
        }

        /// <summary>
        /// Changes the given objects in place and returns the same list. Null entries are skipped
        /// and stay in the list. All items share one connection, and each item is written with its
        /// own statement.
        /// </summary>
        public List<Contact> Save(List<Contact> items)
        {
            // The insert runs only when no row has this ExternalId. The SELECT after it then
            // returns the Id for that ExternalId, so a contact that already exists is not changed
            // and its Id is reused.
            var insertQuery =
                @" INSERT INTO public.""Contacts""  (""City"" , ""Company"" , ""Department"",""Type"" ,""FullName"",""FirstName"",""Surname"",""MiddleName"",""Json"" ,""Email"",""IsConfirmed"",""Jid"",""ImportedByUserId"" ,""BirthDate"" ,""ImageId"" ,""Login"" ,""Notes"" ,""ArchivedDate"" ,""State"" ,""ExternalId"" ,""PhoneNumber"",""AddressId"",""Address"") SELECT :City,:Company,:Department,:Type,:FullName,:FirstName,:Surname,:MiddleName,:Json,:Email,:IsConfirmed,:Jid,:ImportedByUserId ,:BirthDate ,:ImageId ,:Login ,:Notes ,:ArchivedDate ,:State ,:ExternalId  ,:PhoneNumber, :AddressId, :Address  WHERE NOT EXISTS(SELECT ""Id"" FROM public.""Contacts"" AS c  WHERE c.""ExternalId""=:ExternalId); SELECT ""Id"" FROM public.""Contacts"" AS c   WHERE c.""ExternalId""=:ExternalId";

            // The trailing SELECT returns the item's own Id even when no row matched the WHERE
            // clause.
            var updateQuery =
                @"UPDATE public.""Contacts""  SET ""City""=:City , ""Company""=:Company , ""Department""=:Department, ""Type""=:Type ,""FullName""=:FullName,""FirstName""=:FirstName,""Surname""=:Surname,""MiddleName""=:MiddleName,""Json""=:Json ,""BirthDate""=:BirthDate ,""ImageId""=:ImageId ,""Login""=:Login,""Email""=:Email,""IsConfirmed""=:IsConfirmed,""Jid""=:Jid,""ImportedByUserId""=:ImportedByUserId ,""Notes""=:Notes ,""ArchivedDate""=:ArchivedDate ,""State""=:State,""ExternalId""=:ExternalId ,""PhoneNumber""=:PhoneNumber, ""AddressId""=:AddressId, ""Address""=:Address  WHERE ""Id""=:Id; SELECT :Id ";
            using (IDbConnection dbConnection = GetConnection())
            {
                foreach (var item in items)
                {
                    if (item != null)
                    {
                        // A Jid is filled in before the write. Each generation checks the table
                        // for a clash.
                        if (string.IsNullOrEmpty(item.Jid))
                        {
                            item.Jid = GetNewJidNumber();
                        }

                        item.OriginalType = item.Type;
                        // Emails are stored in lower case. GetByEmail compares with =, which is
                        // case-sensitive, so lookups should use lower case too.
                        item.Email        = item.Email?.ToLowerInvariant();
                        var query = insertQuery;

                        // Only a positive Id updates. An Id of zero or below inserts.
                        if (item.Id > 0)
                        {
                            query = updateQuery;
                        }

                        item.FullName = item.GetFullName();

                        // The ?? operator only skips nulls, so an empty string still wins and is
                        // handled by the checks below. For example, ExternalId null, Email "" and
                        // Login "bob" gives "" from ??, the Email check fails, and "bob" is used.
                        // If all three are blank, a new GUID is used. The value chosen is not
                        // written back to item.ExternalId.
                        var externalId = item.ExternalId ?? item.Email ?? item.Login;
                        if (string.IsNullOrWhiteSpace(externalId) && !string.IsNullOrWhiteSpace(item.Email))
                        {
                            externalId = item.Email;
                        }

                        if (string.IsNullOrWhiteSpace(externalId) && !string.IsNullOrWhiteSpace(item.Login))
                        {
                            externalId = item.Login;
                        }

                        if (string.IsNullOrWhiteSpace(externalId))
                        {
                            externalId = Guid.NewGuid().ToString();
                        }

                        // Comment is stored as Notes, FullName falls back to Login, and the phone
                        // number is normalized. State is always set to Active, so saving a
                        // soft-deleted contact through update makes it active again.
                        var id = dbConnection.ExecuteScalar<long>(query, new
                        {
                            Type        = (int)item.Type,
                            item.ImportedByUserId,
                            item.Jid,
                            item.Email,
                            item.IsConfirmed,
                            item.MiddleName,
                            item.FirstName,
                            item.Json,
                            item.Surname,
                            FullName    = item.FullName ?? item.Login,
                            item.BirthDate,
                            item.ImageId,
                            item.Login,
                            Notes       = item.Comment,
                            item.ArchivedDate,
                            State       = (int)ContactState.Active,
                            UserId    = item.UserId,
                            ExternalId = externalId,
                            item.Id,
                            PhoneNumber = item.PhoneNumber.NormalizePhone(),
                            item.AddressId,
                            item.Address,
                            item.Company,
                            item.City,
                            item.Department
                        }, commandType: CommandType.Text);

                        // Only items that started with Id 0 receive the returned id. An item with
                        // a negative Id is inserted but keeps its value.
                        if (item.Id == 0)
                        {
                            item.Id = id;
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Adds each filter as one condition, and every condition must hold. Contact ids, customer
        /// ids and role ids are written into the SQL as literals. Email, phone and query text are
        /// bound as parameters.
        /// </summary>
        public List<Contact> Search(ContactSearchRequest request)
        {
            var wheres = new List<string>();
            var query  = request.Query;
            var us     = "u";

            // Limits results to contacts whose user belongs to one of the customers, or who has
            // access above Read on one of them. Contacts with no user have null u columns, so they
            // never match.
            if (request.CustomerIds.FastAny())
            {
                var customerParam = string.Join(",", request.CustomerIds);
                // Subquery that finds the users holding access above Read on any of the requested
                // customers.
                var customerRightUserIds = $"(SELECT DISTINCT uar.\"UserId\" FROM public.\"UserAccessRights\" AS  uar  WHERE uar.\"EntityId\" IN ({customerParam}) AND uar.\"EntityType\"={(int)EntityTypes.Customer} AND  uar.\"Type\">{(int)AccessType.Read})";
                var cusRule              = $"{us}.\"Id\" IN {customerRightUserIds}";
                var ownerCustomersJoines = $@"(u.""CustomerId"" IN ({customerParam}) OR {cusRule})";
                if (request.Ids.FastAny())
                {
                    // The ids are ORed with the customer scope only when IsConcut is set and Query
                    // is not blank. This widens the result beyond that scope. In every other case
                    // AND narrows the ids to the customer scope.
                    var    conc      = " OR ";

                    if (!request.IsConcut || string.IsNullOrWhiteSpace(request.Query))
                    {
                        conc = " AND ";
                    }

                    wheres.Add($"(c.\"Id\" IN ({string.Join(",", request.Ids)}) {conc} {ownerCustomersJoines})");
                }
                else
                {
                    wheres.Add(ownerCustomersJoines);
                }
            }
            else
            {
                if (request.Ids.FastAny())
                {
                    wheres.Add($@"c.""Id"" IN ({string.Join(",", request.Ids)})");
                }
            }

            // Keeps contacts whose user is in any of the roles. The role ids are joined as they
            // are, with no quoting.
            if (request.RoleIds.FastAny())
            {
                var guids = string.Join(",", request.RoleIds);
                wheres.Add($@"{us}.""Id"" IN (SELECT rur.""UserId"" FROM public.""RoleUserRelations"" rur WHERE rur.""RoleId"" IN({guids}))");
            }

            var dyn = new DynamicParameters();
            var or = new List<string>();

            // Email and phone go into one bracketed OR group, which is then ANDed with the rest.
            // If both are set, a contact matching either one is returned.
            if (!string.IsNullOrWhiteSpace(request.Email))
            {
                dyn.Add(":email", request.Email);
                or.Add("c.\"Email\"=:email");
            }

            if (!string.IsNullOrWhiteSpace(request.Phone))
            {
                dyn.Add(":phone", request.Phone);
                or.Add(@"c.""PhoneNumber""=:phone");
            }

            if (or.Any())
            {
                wheres.Add($"({string.Join(" OR ", or)})");
            }

            // The text is checked with IsNullOrEmpty and not IsNullOrWhiteSpace, so a query of
            // only spaces still adds a filter.
            if (!string.IsNullOrEmpty(request.Query))
            {
                if (request.UseLike)
                {
                    // "ann" becomes "%ann%", so ILIKE finds the text anywhere in the name or
                    // email, ignoring case.
                    dyn.Add(":query", "%" + query + "%");
          
                    wheres.Add($@"(c.""FullName"" ILIKE :query OR c.""Email"" ILIKE :query)");
                }
                else
                {
                    // Without LIKE, the text must equal one of five name or email columns exactly.
                    dyn.Add(":query", query);
                    wheres.Add("(c.\"MiddleName\" = :query OR c.\"Surname\" = :query OR c.\"FirstName\" = :query OR c.\"FullName\" = :query OR c.\"Email\" = :query)");
                }
            }

            // Always added, so the condition list is never empty when it reaches
            // SqlHelper.GetWhere.
            wheres.Add($@"c.""State"" <> :deleted");
            dyn.Add(":deleted", (int)ContactState.Deleted);
            // FullName is the sort column only when SortOrderField is set, and a field not in the
            // switch also keeps it. With no sort field there is no ORDER BY, so the order of rows
            // across pages is not fixed.
            var sort     = "c.\"FullName\"";
            var sortQuery = string.Empty;

            if (request.SortOrderField.HasValue)
            {
                switch (request.SortOrderField)
                {
                    case UserSortField.City:
                        sort = "c.\"City\"";
                        break;

                    case UserSortField.Department:
                        sort = "c.\"Department\"";
                        break;

                    case UserSortField.Company:
                        sort = "c.\"Company\"";
                        break;

                    case UserSortField.Email:
                        sort = "c.\"Email\"";
                        break;

                    case UserSortField.Surname:
                        sort = "c.\"Surname\"";
                        break;

                    case UserSortField.Login:
                        // Sorts by the user's login, which is null for contacts that have no user.
                        sort = "u.\"Login\"";
                        break;
                }

                // The direction is written into the SQL as the string form of the SortOrder value.
                var order = request.SortOrder.GetValueOrDefault();
                sortQuery = $"ORDER BY {sort} {order}";
            }

            var offset = request.Offset;
            var limit = request.Size;

            // A size of zero or less becomes 20. For example, Size 0 and Offset 40 give "
            // LIMIT(20) OFFSET 40;".
            if (limit <= 0)
            {
                limit = 20;
            }
            var lim = string.Empty;
            if (offset == 0)
            {
                lim = $" LIMIT({limit});";
            }
            else
            {
                lim = $" LIMIT({limit}) OFFSET {offset};";
            }
            using var dbConnection = GetConnection();

            // Puts the parts together in order: columns and join, WHERE, ORDER BY, then LIMIT and
            // OFFSET.
            return dbConnection.Query<Contact>($@"{SelectQuery} {SqlHelper.GetWhere(wheres," AND ")} {sortQuery} {lim}",
                dyn, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// The value is compared, unchanged, with both Login and PhoneNumber. LIMIT 1 has no ORDER
        /// BY, so when several rows match, which one comes back is not fixed.
        /// </summary>
        public Contact GetByPhone(string phone)
        {
            using IDbConnection dbConnection = GetConnection();
            var p    = new DynamicParameters();
            p.Add("phone", phone);
            p.Add("deleted", (int)ContactState.Deleted);
            return dbConnection.QueryFirstOrDefault<Contact>(SelectQuery+ @" where (c.""Login""=:phone OR c.""PhoneNumber""=:phone) AND c.""State"" <> :deleted LIMIT 1", p);
        }

        public Contact GetByJid(string jid)
        {
            using IDbConnection dbConnection = GetConnection();
            var p    = new DynamicParameters();
            p.Add("jid", jid);
            p.Add("deleted", (int)ContactState.Deleted);
            return dbConnection.QueryFirstOrDefault<Contact>(SelectQuery + @" where (c.""Jid""=:jid) AND c.""State"" <> :deleted LIMIT 1", p);
        }

        /// <summary>
        /// Matches the value against Login as well as Email, and returns the first row that is not
        /// deleted.
        /// </summary>
        public Contact GetByEmail(string email)
        {
            using IDbConnection dbConnection = GetConnection();
            var p    = new DynamicParameters();
            p.Add(":email", email);
            p.Add(":deleted", (int)ContactState.Deleted);
            return dbConnection.QueryFirstOrDefault<Contact>(SelectQuery + @" where (c.""Login""=:email OR c.""Email""=:email) AND c.""State"" <> :deleted LIMIT 1", p);
        }

        /// <summary>
        /// Merges contact deleteId into id in a single batch of statements. It first moves users
        /// and chat rows to id, then deletes the deleteId row. Recommendations of deleteId whose
        /// owner already has one for id are deleted before the rest are moved, so one owner does
        /// not get two. The final CTE deletes the deleteId contact and copies its PhoneNumber and
        /// Jid onto id. COALESCE keeps id's own values when the deleted ones are null or no row was
        /// deleted.
        /// </summary>
        public void Union(long id, long deleteId)
        {
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(
                    @"UPDATE public.""Users"" SET ""ContactId"" = @id WHERE ""ContactId"" = @from ;" + "DELETE " +
                    " FROM public.\"ChatUserRecommendations\" rec " + " " +
                    $"WHERE \"ContactId\"= @from AND EXISTS(SELECT \"Id\" FROM public.\"ChatUserRecommendations\" r " +
                    $@" WHERE r.""ContactId"" = @id AND rec.""OwnerId"" = r.""OwnerId"");" +
                    @"  UPDATE public.""ChatUserRecommendations"" SET ""ContactId"" = @id WHERE ""ContactId"" = @from; " +
                    @"  UPDATE public.""ChatContactPhones"" SET ""ChatContactId"" = @id WHERE ""ChatContactId"" = @from; " +
                    @"  UPDATE public.""ChatGeolocation"" SET ""ContactId"" = @id WHERE ""ContactId"" = @from; " +
                    @" UPDATE public.""ChatUserRelations"" SET ""ContactId"" = @id WHERE ""ContactId"" = @from; UPDATE public.""ChatContactEmails"" SET ""ChatContactId"" = @id WHERE ""ChatContactId"" = @from; " +
                    @" UPDATE public.""ChatContactLocations"" SET ""ContactId"" = @id WHERE ""ContactId"" = @from; " +
                    @" WITH phone AS (DELETE FROM public.""Contacts"" " +
                    @" WHERE ""Id"" = @from RETURNING ""PhoneNumber"", ""Jid"") " +
                    @" UPDATE public.""Contacts"" SET ""PhoneNumber"" = COALESCE((SELECT ""PhoneNumber"" FROM phone LIMIT 1), ""PhoneNumber""), " +
                    @"""Jid"" = COALESCE((SELECT ""Jid"" FROM phone LIMIT 1), ""Jid"") " +
                    @" WHERE ""Id"" = @id ",
                    new {id, from = deleteId});
            }
        }
        /// <summary>
        /// Eight random bytes are read as a ulong and written in decimal, padded to 20 digits,
        /// which is the longest a ulong can be. For example, 42 becomes "00000000000000000042". A
        /// new number is drawn until ExistJid finds no row, and each try runs one query.
        /// </summary>
        public string GetNewJidNumber()
        {
           
            byte[] rndAfter = new byte[8];
            string jid;
            do
            {
                _rnd.NextBytes(rndAfter);
                ulong jidUlong        = BitConverter.ToUInt64(rndAfter, 0);
                var   rndStrAfter = jidUlong.ToString();
                jid = rndStrAfter.PadLeft(20, '0') ?? "";
            }
            while (ExistJid(jid));

            return jid;
        }

        /// <summary>
        /// Deleted contacts are not filtered here, so a Jid that belonged to a soft-deleted contact
        /// counts as taken.
        /// </summary>
        public bool ExistJid(string jid)
        {
            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query(@"SELECT ""Jid"" FROM public.""Contacts""" + " " +
                                           $@" WHERE ""Jid"" = :Jid", new {Jid = jid}).Any();
            }
        }
    }
}
