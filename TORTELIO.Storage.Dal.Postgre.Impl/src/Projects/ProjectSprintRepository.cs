/*
 * Stores project sprints in PostgreSQL through Dapper, and each method opens and disposes its own
 * connection. Save inserts when Id is 0 and updates otherwise. Both reads use the shared Select
 * column list. The deletes remove either one sprint by Id or every sprint of a project.
 */
using System;
using System.Collections.Generic;
using Dapper;
using System.Linq;
using TORTELIO.Storage.Dal.Postgre.Impl.Helpers;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Projects;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectSprintRepository : RepositoryBase, IProjectSprintRepository
    {
        private const string Select =
            @"SELECT ""Id"",""Flags"",""Color"", ""Name"", ""Description"", ""ProjectId"", ""AuthorId"", ""Status"", ""Type"", ""StartDate"", ""EndDate"", ""Timestamp"" FROM public.""ProjectSprints""";

        public ProjectSprintRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns the same object it was given, with Id set from RETURNING after an insert.
        /// </summary>
        public ProjectSprint Save(ProjectSprint item)
        {
            var config = new
            {
                Id = item.Id,
                StartDate = item.StartDate,
                EndDate = item.EndDate,
                Name = item.Name,
                Description = item.Description,
                Color = item.Color,
                AuthorId = item.AuthorId,
                Type = item.Type,
                Status = item.Status,
                Flags = item.Flags,
                ProjectId = item.ProjectId
            };
            using (var connection = GetConnection())
            {
                if (item.Id == 0)
                {
                    string queryInsert =
                        @"INSERT INTO public.""ProjectSprints""(""Flags"",""Color"",""Name"",""Description"","
                        + @"""EndDate"",""StartDate"",""AuthorId"",""Type"",""ProjectId"",""Status"") "
                        +
                        "SELECT :Flags,:Color,:Name,:Description,:EndDate,:StartDate,:AuthorId, :Type,:ProjectId,:Status RETURNING \"Id\";";

                    item.Id = connection.ExecuteScalar<long>(queryInsert, config);
                }
                else
                {
                    // The update does not write AuthorId or Type, so they keep the values given at
                    // insert.
                    string queryUpdate = @"UPDATE public.""ProjectSprints"" SET "
                                         + @"""Flags""=:Flags,"
                                         + @"""Color"" = :Color,""Name"" = :Name,""Description"" = :Description,""EndDate"" = :EndDate,""StartDate"" =:StartDate,""ProjectId""=:ProjectId,""Status""=:Status "
                                         + @" WHERE ""Id""=:Id";
                    connection.Execute(queryUpdate, config);
                }
            }

            return item;
        }

        public List<ProjectSprint> Get(
            GetProjectTaskRequest request)
        {
            // A request with no ProjectIds returns an empty list without running a query, so no
            // empty IN () list is ever built.
            if (request.ProjectIds.FastAny() == false)
            {
                return new List<ProjectSprint>(0);
            }

            // ProjectIds are joined into the IN list, so [5, 8] gives ProjectId IN (5,8). No other
            // field of the request is used here.
            var whereValues =
                new List<string> { "\"ProjectId\" IN (" + string.Join(",", request.ProjectIds) + ")" };
            var where = SqlHelper.GetWhere(whereValues, " AND ");
            string query = Select + " " + where;
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectSprint>(query, buffered: true).ToList();
            }
        }

        public ProjectSprint Get(
            long id)
        {
            // id is a long formatted into the condition. FirstOrDefault below returns null when no
            // sprint has this Id.
            var whereValues = new List<string> { string.Format("\"Id\"={0}", id) };
            var where = SqlHelper.GetWhere(whereValues, " AND ");
            string query = Select + " " + where;
            using (var connection = GetConnection())
            {
                return connection.Query<ProjectSprint>(query, buffered: true).FirstOrDefault();
            }
        }

        public void Delete(
            long id)
        {
            var whereValues = new List<string> { string.Format("\"Id\"={0}", id) };
            var where = SqlHelper.GetWhere(whereValues, " AND ");

            // Deleting a missing Id affects no rows and does not fail.
            string query = @"DELETE FROM public.""ProjectSprints""" + " " + where;
            using (var connection = GetConnection())
            {
                connection.Execute(query);
            }
        }

        public void DeleteByProjectId(long id)
        {
            // Removes every sprint whose ProjectId matches, and does nothing when the project has
            // none.
            var whereValues = new List<string> { string.Format("\"ProjectId\"= {0}", id) };
            var where = SqlHelper.GetWhere(whereValues, " AND ");

            string query = @"DELETE FROM public.""ProjectSprints""" + " " + where;
            using (var connection = GetConnection())
            {
                connection.Execute(query);
            }
        }
    }
}
