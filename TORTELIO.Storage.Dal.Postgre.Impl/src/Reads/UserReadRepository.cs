/*
 * Records which entities a user has read, with one row per entity id, entity type and user in the
 * PostgreSQL "UserReads" table through Dapper. Add rewrites the row and stamps it with the current
 * UTC time. The Remove overloads clear the row for one user or for all users, and the Get
 * overloads list a user's read records, optionally limited to one type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using System.Linq;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Reads;



namespace TORTELIO.Storage.Dal.Postgre.Impl.Reads
{
    public sealed class UserReadRepository : RepositoryBase,IUserReadRepository
    {
        public UserReadRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        /// <summary>
        /// The three statements run as one batch. The DELETE clears any earlier row, the guarded
        /// INSERT then adds a fresh one, and the UPDATE sets its Timestamp to the current UTC time.
        /// Reading the same entity twice therefore leaves a single row holding the latest time.
        /// </summary>
        public void Add(long id, long userId, EntityTypes type)
        {
            using (var db = GetConnection()) {
                db.Execute("DELETE FROM  public.\"UserReads\" WHERE \"EntityId\"=:EntityId AND \"Type\"=:Type AND \"UserId\"=:UserId; "
                            + "INSERT INTO public.\"UserReads\"  (\"EntityId\"  ,\"Type\" ,\"UserId\") "
                            + " SELECT :EntityId ,:Type ,:UserId "
                            + " WHERE not Exists(SELECT \"Id\" FROM public.\"UserReads\" uf " +
                            " WHERE uf.\"EntityId\"=:EntityId AND uf.\"Type\"=:Type AND uf.\"UserId\"=:UserId); "
                            + "UPDATE public.\"UserReads\" "
                            + "SET \"Timestamp\"=timezone('utc', now()) "
                            + "WHERE \"EntityId\"=:EntityId AND \"Type\"=:Type AND \"UserId\"=:UserId;",
                            new { EntityId = id, Type = type, UserId = userId }, commandType: CommandType.Text);
            }

        }

        public void Remove(long id, long userId, EntityTypes type)
        {
            using (var db = GetConnection()) {
                db.Execute("DELETE FROM public.\"UserReads\" WHERE \"EntityId\"=:EntityId AND \"Type\"=:Type AND \"UserId\"=:UserId;", new { EntityId = id, Type = type, UserId = userId }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Clears the read records of every user for this entity and type.
        /// </summary>
        public void Remove(long id, EntityTypes type)
        {
            using (var db = GetConnection()) {
                db.Execute("DELETE FROM public.\"UserReads\" WHERE \"EntityId\"=:EntityId AND \"Type\"=:Type;", new { EntityId = id, Type = type }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Returns the user's reads of one entity type only, or an empty list when there are none.
        /// </summary>
        public List<UserRead> Get(long userId, EntityTypes type)
        {
            using (var db = GetConnection()) {
                return db.Query<UserRead>("SELECT \"Id\" ,\"EntityId\" ,\"Type\" ,\"UserId\" ,\"Timestamp\"  " +
                    " FROM public.\"UserReads\"  " +
                    " where \"UserId\"=:userId AND \"Type\"=:type", new { userId, type }, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Returns the user's reads of every entity type together.
        /// </summary>
        public List<UserRead> Get(long userId)
        {
            using (var db = GetConnection()) {
                return db.Query<UserRead>("SELECT \"Id\" ,\"EntityId\" ,\"Type\" ,\"UserId\" ,\"Timestamp\"  " +
                    " FROM public.\"UserReads\"  " +
                    " where \"UserId\"=:userId", new { userId }, commandType: CommandType.Text).ToList();
            }
        }
    }
}
