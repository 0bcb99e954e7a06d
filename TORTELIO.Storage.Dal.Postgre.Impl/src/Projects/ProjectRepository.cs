/*
 * Reads and writes project rows and their status types in PostgreSQL through Dapper. Every method
 * opens its own connection from GetConnection and disposes it before returning. Project reads
 * share the Select column list, status reads share SelectStatuses, and Dapper maps the rows to
 * Project or ProjectStatusType by column name. Both Save methods insert when Id is 0, update
 * otherwise, and write the generated Id back into the passed object. Status rows whose EntityId is
 * null are returned only by GetStatusTypesDefault and are never removed by DeleteStatusTypes.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Projects;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Dal.Postgre.Impl.Helpers;
using Npgsql;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectRepository : RepositoryBase, IProjectRepository
    {
        /// <summary>
        /// Column list shared by all project reads. The table is aliased as entity, and the
        /// entity-prefixed conditions in GetChildren, Get and GetByUserId depend on that alias.
        /// </summary>
        private const string Select =
        @"SELECT " +
            " \"Id\"," +
            "\"Flags\"," +
            "\"IconId\"," +
            "\"Order\"," +
            "\"Description\"," +
            "\"ParentId\"," +
            "\"Name\"," +
            "\"Key\"," +
            "\"CustomerId\"," +
            "\"ImageId\"," +
            "\"OwnerId\"," +
            "\"Type\"," +
            "\"Color\"," +
            "\"TemplateId\"," +
            "\"Status\"," +
            "\"ExternalId\", " +
            "\"Timestamp\"" +
            @" FROM public.""Projects"" entity  "; 


        /// <summary>
        /// Column list for status-type reads. The methods below append their own WHERE text to it
        /// directly instead of going through SqlHelper.
        /// </summary>
        private const string SelectStatuses = @"SELECT ""Id"",""Name"", ""Color"", ""Order"", ""Icon"",""ImageId"", ""EntityId"", ""EntityType"",""Type"",""PatternId"" FROM public.""ProjectStatuses""";


        public ProjectRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }
        /// <summary>
        /// Returns the current largest value of the Id column. On an empty table MAX yields null,
        /// which comes back as 0.
        /// </summary>
        public long GetNextOrder()
        {
            using (var connection = GetConnection())
            {
                var query = @"SELECT MAX(""Id"") FROM public.""Projects""";
                return connection.ExecuteScalar<long>(query);
            }
        }

        public void UpdateOrder(long id, long newOrder)
        {
            using (var connection = GetConnection())
            {
                // Moves every other project whose Order is at or above newOrder up by one, then
                // gives this project newOrder; both statements run in one batch. Example: with
                // Orders 1, 2 and 3, moving Id 9 to 2 turns the rows at 2 and 3 into 3 and 4, and
                // Id 9 gets 2, because Id<>id keeps it out of the shift.
                var query = string.Format(@"UPDATE public.""Projects"" SET ""Order""=""Order""+1 WHERE " +
                                          " \"Id\"<>{0} AND \"Order\">={1};", id, newOrder)
                            +
                            string.Format(@"UPDATE public.""Projects"" SET ""Order""={0} WHERE " +
                                          " \"Id\"={1}; ", newOrder, id);

                connection.Execute(query, new { id });
                return;
            }
        }

        public List<Project> GetChildren(List<long> ids)
        {
            // When ids has no items the query is skipped, since an empty IN () list is not valid
            // SQL.
            if (ids.FastAny() == false)
            {
                return new List<Project>(0);
            }
            // Ids are joined into the IN list as text, so [3, 7] becomes ParentId IN (3,7). Only
            // the direct children of those projects are returned.
            var whereValues = new List<string> { "entity.\"ParentId\" IN (" + string.Join(",", ids) + ")" };
            var where = SqlHelper.GetWhere(whereValues, " AND ");
            string query = Select + " " + where;
            using (var connection = GetConnection())
            {
                return connection.Query<Project>(query, buffered: true).ToList();
            }
        }

        public void Delete(long id)
        {
            // :id is a named parameter, bound from the anonymous object passed below.
            var whereValues = new List<string> { @"""Id""=:id" };
            var where = SqlHelper.GetWhere(whereValues, " AND ");

            string query = @" DELETE FROM public.""Projects"" " + where;
            using (var connection = GetConnection())
            {
                // The DELETE runs through ExecuteScalar and its result is discarded. A missing Id
                // deletes nothing.
                connection.ExecuteScalar(query, new { id });
            }
        }

        public List<Project> Get(List<long> ids)
        {
            // Uses the same IN-list pattern as GetChildren, but on Id. With no ORDER BY, rows come
            // back in database order rather than in the order of ids.
            var whereValues = new List<string> { "entity.\"Id\" IN (" + string.Join(",", ids) + ")" };
            var where = SqlHelper.GetWhere(whereValues, " AND ");

            string query = Select + " " + where;
            using (var connection = GetConnection())
            {
                return connection.Query<Project>(query, buffered: true).ToList();
            }
        }

        public Project Get(string key)
        {
            var whereValues = new List<string> { "entity.\"Key\"=:key" };
            var where = SqlHelper.GetWhere(whereValues, " AND ");

            string query = Select + " " + where;
            using (var connection = GetConnection())
            {
                // Returns null when no project has this Key, and the first row when several do.
                return connection.Query<Project>(query, new { key }).FirstOrDefault();
            }
        }

        public List<Project> GetByUserId(long id)
        {
            // id is a long, so it is formatted straight into the condition. Every project with
            // this OwnerId is returned.
            var whereValues = new List<string> { $"entity.\"OwnerId\"={id}" };
            var where = SqlHelper.GetWhere(whereValues, " AND ");
            string query = Select + " " + where;

            using (var connection = GetConnection())
            {
                return connection.Query<Project>(query, buffered: true).ToList();
            }
        }

        public Project Save(Project item)
        {
            // The row is inserted only when no project already has this Key. If one does,
            // RETURNING produces no row, Dapper returns the default 0, and item.Id stays 0.
            var queryInsert = @"INSERT INTO public.""Projects""("
                              + @"""Flags"",""IconId"",""Description"",""ParentId"",""Name"","
                              + @"""Key"",""CustomerId"",""ImageId"",""OwnerId"","
                              + @"""Type"",""Color"",""TemplateId"",""Status"",""ExternalId"",""Order"") "
                              +
                              "SELECT :Flags,:IconId,:Description,:ParentId,:Name,:Key,:CustomerId,:ImageId,:OwnerId,:Type,:Color,:TemplateId,:Status,:ExternalId,:Order " +
                              " WHERE NOT EXISTS(SELECT p.\"Id\" FROM public.\"Projects\" as p WHERE p.\"Key\"=:Key) "+
                              " RETURNING \"Id\";";
            // The update does not write ParentId, OwnerId or Type, so those keep the values given
            // at insert.
            var queryUpdate = @"UPDATE public.""Projects"""
                              + "SET \"Flags\"=:Flags,\"Order\"=:Order,\"IconId\"=:IconId,\"Description\"=:Description,\"Name\" = :Name,\"Key\" = :Key,\"CustomerId\" = :CustomerId,\"Color\"=:Color,"
                              + "\"ImageId\" =:ImageId,\"TemplateId\"=:TemplateId,\"Status\"=:Status,"
                              + "\"ExternalId\"=:ExternalId " 
                              + @" WHERE ""Id""=:Id";

            // Enums are cast to int so they bind as integers. One object serves both queries, and
            // Dapper binds only the parameter names each query uses.
            var config = new
            {
                Flags = (int)item.Flags,
                IconId = item.IconId,
                Description = item.Description,
                Id = item.Id,
                ImageId = item.ImageId,
                Name = item.Name,
                CustomerId = item.CustomerId,
                Key = item.Key,
                OwnerId = item.OwnerId,
                Color = item.Color,
                Type = (int)item.Type,
                Status = (int)item.Status,
                TemplateId = item.TemplateId,
                ExternalId = item.ExternalId,
                ParentId = item.ParentId,
                Order = item.Order

            };
            using (var connection = GetConnection())
            {
                if (item.Id == 0)
                {
                    item.Id = connection.ExecuteScalar<long>(queryInsert, config);
                }
                else
                {
                    connection.Execute(queryUpdate, config);
                }
            }

            return item;
        }


        public long GetNextId(long id)
        {
            var config = new
            {
                Id = id
            };
            // Bumps the project's MaxId counter and returns the new value in one statement. For
            // example, MaxId 41 becomes 42 and 42 is returned. An unknown project Id updates no
            // row and yields 0.
            string query = @"UPDATE public.""Projects"" a SET ""MaxId"" = ""MaxId""+1 WHERE ""Id""=:Id RETURNING a.""MaxId"";";
            using (var connection = GetConnection())
            {
                return connection.ExecuteScalar<long>(query, config);
            }
        }

        public List<ProjectStatusType> GetStatusTypes(List<long> entityIds, EntityTypes entityType)
        {
            // entityIds are joined as text into the IN list, and entityType is written as its
            // integer value. Rows with a null EntityId never match IN, so default statuses are not
            // returned here.
            var entityIdsValue = string.Join(",", entityIds);

            string query = $"{SelectStatuses} WHERE (\"EntityId\" IN ({entityIdsValue}))" +
                           $" AND \"EntityType\"={(int)entityType}" ;


            using (var connection = GetConnection())
            {
                return connection.Query<ProjectStatusType>(query, buffered: true).ToList();
            }
        }
        public List<ProjectStatusType> GetStatusTypesDefault(
            EntityTypes entityType)
        {

            // Returns the status types that have no EntityId for the given entity type.
            string query = $"{SelectStatuses} WHERE (\"EntityId\" IS NULL)" +
                           $" AND \"EntityType\"={(int)entityType}";
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectStatusType>(query, buffered: true).ToList();
            }
        }

        public void DeleteStatusTypes(long id)
        {
           // Because of the EntityId IS NOT NULL condition, the rows that GetStatusTypesDefault
           // returns are never removed here.
           string query = $"DELETE FROM public.\"ProjectStatuses\" " +
                          $" WHERE \"Id\"={id} AND \"EntityId\" IS NOT NULL";
            using (var connection = GetConnection())
            {
                connection.Execute(query);
            }
        }


        /// <summary>
        /// Returns one status by Id whatever its EntityId, or null when none exists.
        /// </summary>
        public ProjectStatusType GetStatusTypes(long id)
        {
            string query = $"{SelectStatuses} " +
                           $" WHERE \"Id\"={id}";

            using (var connection = GetConnection())
            {
                return connection.Query<ProjectStatusType>(query, buffered: true)
                    .FirstOrDefault();
            }
        }

        
        public List<ProjectStatusType> Save(List<ProjectStatusType> items)
        {

            // Each item gets its own connection. Items with Id 0 are inserted and receive their
            // new Id, others are updated, and the same list is returned.
            foreach (var item in items)
            {
                // A null Color is stored as an empty string. IconId is set in this object, but
                // neither query reads it.
                var config = new
                {
                    Id = item.Id,
                    Name = item.Name,
                    EntityId = item.EntityId,
                    EntityType = (int)item.EntityType,
                    Color = item.Color ?? string.Empty,
                    Icon = item.Icon,
                    IconId = item.IconId,
                    ImageId = item.ImageId,
                    Order=item.Order,
                    Type=item.Type,
                    PatternId = item.PatternId
                    
                };
                using (var connection = GetConnection())
                {
                    if (item.Id == 0)
                    {
                        string queryInsert =   @"INSERT INTO public.""ProjectStatuses""(""PatternId"",""Name"", ""Order"", ""Color"",""Icon"",""ImageId"", ""EntityId"", ""EntityType"",""Type"") "
                                             + "SELECT :PatternId,:Name,:Order, :Color,:Icon,:ImageId, :EntityId,:EntityType,:Type RETURNING \"Id\";";
                        item.Id = connection.ExecuteScalar<long>(queryInsert, config);
                    }
                    else
                    {
                        // The update does not change EntityType or PatternId, so those keep their
                        // inserted values.
                        string queryUpdate =  @"UPDATE public.""ProjectStatuses"" SET " 
                                              + @" ""Name""=:Name,""Order""=:Order, ""Color""=:Color, ""Icon""=:Icon,""ImageId""=:ImageId, ""EntityId""=:EntityId,""Type""=:Type " 
                                              + @" WHERE ""Id""=:Id";
                        connection.Execute(queryUpdate, config);
                    }
                }
            }

            return items;
        }
    }
}
