/*
 * Stores and reads user position rows, each holding a Position and an optional ParentUserId. Reads
 * join Users and Contacts, so each item carries the parent's FullName as ParentUserIdName and the
 * position owner's CustomerId. Writes go through Add, Update, UpdateManager and Delete, and every
 * call opens its own connection from the base class.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Users;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Users
{
    public class UserPositionsRepository : RepositoryBase, IUserPositionsRepository
    {
        public UserPositionsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection) { }

        public IEnumerable<UserPositionItem> Add(IEnumerable<UserPositionItem> positions)
        {
            // With no positions the input is returned as is and no connection is opened.
            if (!positions.FastAny()) return positions;

            using (var connection = GetConnection())
            {
                // Items with Id 0 are inserted and take their Id from RETURNING; the others
                // overwrite UserId, Position and ParentUserId. Each item runs as its own command
                // with no transaction shown, so a failure midway keeps the earlier writes. The
                // input itself is returned, so new Ids show in it only if enumerating it again
                // yields the same objects, as a list does.
                foreach (var position in positions)
                    if (position.Id == 0) // INSERT
                        position.Id = connection.Query<long>("INSERT INTO public.\"UserPositions\"(\"UserId\",\"Position\",\"ParentUserId\") VALUES(:UserId,:Position,:ParentUserId) RETURNING \"Id\" ", position,
                            commandType: CommandType.Text)
                                                            .First();
                    else // UPDATE
                        connection.Query("UPDATE public.\"UserPositions\" SET \"UserId\" = :UserId,\"Position\" = :Position ,\"ParentUserId\" = :ParentUserId WHERE \"Id\" = :Id", position, commandType: CommandType.Text);

                return positions;
            }
        }

        public IEnumerable<UserPositionItem> AllPositions()
        {
            using (var connection = GetConnection())
            {
                // The inner join on Users drops positions whose user row is missing. The left
                // joins keep positions with no parent, leaving ParentUserIdName null.
                return connection.Query<UserPositionItem>("SELECT up.\"Id\", up.\"UserId\",up.\"Position\",up.\"ParentUserId\", c.\"FullName\" as ParentUserIdName, ou.\"CustomerId\" FROM public.\"UserPositions\" up " +
                                                          " JOIN public.\"Users\" ou " +
                                                          " ON up.\"UserId\" = ou.\"Id\" " +
                                                          " LEFT JOIN public.\"Users\" u " +
                                                          " ON u.\"Id\" = up.\"ParentUserId\" " +
                                                          " LEFT JOIN public.\"Contacts\" c ON u.\"ContactId\" = c.\"Id\" ", commandType: CommandType.Text);
            }
        }

        public void Delete(IEnumerable<long> ids)
        {
            if (!ids.FastAny()) return;
            // Ids are formatted as numbers into the IN list; the early return keeps an empty list
            // out of the SQL.
            var sql = "DELETE FROM public.\"UserPositions\" WHERE \"Id\" IN (" + ids.ToInJoin(x => x.ToString()) + ")";
            using (var connection = GetConnection())
            {
                connection.Query(sql, commandType: CommandType.Text);
            }
        }

        public IEnumerable<UserPositionItem> GetByUser(long userId)
        {
            using (var connection = GetConnection())
            {
                // Uses the same projection and joins as AllPositions, limited to one user.
                return connection.Query<UserPositionItem>("SELECT up.\"Id\", up.\"UserId\",up.\"Position\",up.\"ParentUserId\", c.\"FullName\" as ParentUserIdName, ou.\"CustomerId\" FROM public.\"UserPositions\" up " +
                                                          " JOIN public.\"Users\" ou " +
                                                          " ON up.\"UserId\" = ou.\"Id\" " +
                                                          " LEFT JOIN public.\"Users\" u " +
                                                          " ON u.\"Id\" = up.\"ParentUserId\" " +
                                                          " LEFT JOIN public.\"Contacts\" c ON u.\"ContactId\" = c.\"Id\" " +
                                                          " WHERE up.\"UserId\" = :userId"
                                                          , new { userId }, commandType: CommandType.Text);
            }
        }

        public IEnumerable<UserPositionItem> GetByUser(List<long> userIds)
        {
            // An empty list returns an empty result before any SQL is built.
            if (!userIds.FastAny()) return new List<UserPositionItem>();
            var sql = "SELECT up.\"Id\", up.\"UserId\",up.\"Position\",up.\"ParentUserId\", c.\"FullName\" as ParentUserIdName, ou.\"CustomerId\" FROM public.\"UserPositions\" up " +
                      " JOIN public.\"Users\" ou " +
                      " ON up.\"UserId\" = ou.\"Id\" " +
                      " LEFT JOIN public.\"Users\" u " +
                      " ON u.\"Id\" = up.\"ParentUserId\" " +
                      " LEFT JOIN public.\"Contacts\" c ON u.\"ContactId\" = c.\"Id\" " +
                      " WHERE up.\"UserId\" IN  (" +
                      userIds.ToInJoin(x => x.ToString())
                      + ")";
            using (var connection = GetConnection())
            {
                return connection.Query<UserPositionItem>(sql, commandType: CommandType.Text);
            }
        }

        public UserPositionItem Update(UserPositionItem position)
        {
            using (var connection = GetConnection())
            {
                // Unlike the update branch in Add, this leaves UserId as stored.
                connection.Query("UPDATE public.\"UserPositions\" SET \"Position\" = :position, \"ParentUserId\" = :parentUserId WHERE \"Id\" = :id", new { position.Position, position.ParentUserId, position.Id });
                return position;
            }
        }


        public void UpdateManager(IEnumerable<long> userIds, long managerId)
        {
            // Every position row of each listed user gets the new ParentUserId, including users
            // who hold several positions.
            var sql = "UPDATE public.\"UserPositions\" SET \"ParentUserId\" = :managerId WHERE \"UserId\" IN (" + userIds.ToInJoin(x => x.ToString()) + ")";
            using (var connection = GetConnection())
            {
                connection.Query(sql, new { managerId });
            }
        }
    }
}
