/*
 * Stores and reads address-book entries in the PostgreSQL "EmailAddressBook" table through Dapper.
 * Each method opens its own connection from the base class and disposes it on return. Saving
 * removes duplicates by a hash computed on the entry, reading filters by owner with an optional
 * address substring, and deleting is limited to one owner's rows.
 */
#region Usings

using Npgsql;
using TORTELIO.Storage.Server.Dal;
using System.Collections.Generic;
using static Dapper.SqlMapper;
using Dapper;
using TORTELIO.Storage.Server.Dal.Emails;
using System.Linq;

#endregion

namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
    /// <summary>
    /// Repository bound to the connection named by ConstsRepositories.R7StorageServerConnection.
    /// </summary>
    public sealed class EmailAddressBookRepository : RepositoryBase, IEmailAddressBookRepository
    {
        public EmailAddressBookRepository (IConnectionProvider connectionProvider)
            : base (connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        /// <summary>
        /// Inserts each entry with a non-empty address, sharing one connection for the whole list.
        /// </summary>
        public void Save(List<EmailAddressBook> items)
        {
            using var conn = GetConnection();
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item.Address)) continue;

                // The hash is stored on the item before the insert and is the only duplicate
                // check.
                item.Hash = item.CalcHash();

                // The insert runs only when no row of any owner has this hash, so RETURNING yields
                // nothing for a duplicate and Dapper's ExecuteScalar gives default 0 as Id. A
                // later entry in the same list that repeats an earlier one also gets Id 0.
                item.Id = conn.ExecuteScalar<long>(@" INSERT INTO public.""EmailAddressBook""
                    (""Address"",""Hash"",""OwnerId"")
					SELECT :Address,:Hash,:OwnerId
					WHERE NOT EXISTS(SELECT ""Id"" FROM public.""EmailAddressBook"" AS c
                    WHERE c.""Hash""=:hash)
                    RETURNING ""Id"";", 
                    param: new { item.Hash, item.Address, item.Id, item.OwnerId });
            }
        }

        public List<EmailAddressBook> Get(long ownerId, string like)
        {
            var p = new DynamicParameters();
            p.Add(":ownerId", ownerId);

            var w = new List<string>
            {
                @"""OwnerId"" = :ownerId"
            };

            // Without a filter text only the owner condition applies; with "mail" the parameter
            // becomes "%mail%", a case-insensitive substring match.
            if (!string.IsNullOrEmpty(@like))
            {
                w.Add(@"""Address"" ILIKE :like");
                p.Add(":like", "%" + like + "%");
            }

            var sql = @"SELECT ""Id"",""Address"",""Hash"",""OwnerId"" FROM public.""EmailAddressBook""  " + SqlHelper.GetWhere(w," AND ");

            using var conn = GetConnection();

            return conn.Query<EmailAddressBook>(sql,p).ToList();
        }

        public void Delete(List<long> ids, long userId)
        {
            // Returns early on an empty list, since "IN ()" is not valid SQL.
            if (!ids.Any()) return;

            // The ids are longs joined into the text; the OwnerId condition keeps another user's
            // rows from being deleted.
            var sql = @"DELETE FROM  public.""EmailAddressBook"" WHERE ""OwnerId""=:userId AND ""Id"" IN (" + string.Join(",", ids) + ");";

            using var conn = GetConnection();
            conn.Execute(sql, new { userId });
        }
    }
}
