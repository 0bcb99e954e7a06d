/*
 * Stores, lists and deletes project labels in the PostgreSQL "ProjectLabels" table through Dapper.
 * Each method opens its own connection from RepositoryBase. Save only ever inserts, and the two
 * delete methods build their WHERE clause with SqlHelper.GetWhere from a condition that already
 * holds the id.
 */
using Dapper;
using TORTELIO.Storage.Dal.Postgre;
using System.Collections.Generic;
using System.Data;
using TORTELIO.Storage.Dal;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Projects;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectLabelRepository : RepositoryBase,IProjectLabelRepository
    {
        private const string Select = "SELECT \"Id\",\"ProjectId\",\"Color\",\"Name\",\"OwnerId\" "
            + " FROM public.\"ProjectLabels\" ";

        public ProjectLabelRepository(IConnectionProvider connectionProvider) : base(connectionProvider,ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Inserts only when item.Id is 0, storing the generated Id that RETURNING gives back. A
        /// label with a nonzero Id is returned as it is, and nothing is written to the database.
        /// </summary>
        public ProjectLabel Save(ProjectLabel item)
        {
            const string sql = " INSERT INTO public.\"ProjectLabels\"  (\"ProjectId\",\"Color\",\"Name\",\"OwnerId\") "
                            + "SELECT :ProjectId,:Color,:Name,:OwnerId RETURNING \"Id\"";
            
			var paramsPro = new
            {
                Color = item.Color,
                Id = item.Id,
                Name = item.Name,
                OwnerId = item.OwnerId,
                ProjectId = item.ProjectId
            };
			using (var db = GetConnection())
			{
				if (item.Id == 0) {
					item.Id = db.ExecuteScalar<long>(sql, paramsPro, commandType: CommandType.Text);
				}
			}
            return item;
        }

        /// <summary>
        /// Lists every label of one project and returns an empty list when the project has none.
        /// </summary>
        public List<ProjectLabel> GetByProject(long projectId)
        {
			const string sql = "SELECT \"Id\",\"ProjectId\",\"Color\",\"Name\",\"OwnerId\" "
							+ " FROM public.\"ProjectLabels\" "
							+ " WHERE \"ProjectId\"=:projectId";
			using (var db = GetConnection())
			{
				return db.Query<ProjectLabel>(sql, new {projectId}, buffered: true, commandType: CommandType.Text).ToList();
			}
        }

        public void Delete(long id)
        {
            // The id is formatted into the condition text, so Id 42 gives "Id"=42, and the command
            // is run with no bound parameters.
            var filter = new List<string> {string.Format("\"Id\"={0}",id)};
            var where = SqlHelper.GetWhere(filter, " AND ");
            var sql = "DELETE FROM public.\"ProjectLabels\"" + " " + where;
			using (var db = GetConnection())
			{
				db.Execute(sql, new {}, commandType: CommandType.Text);
			}
        }

        public void DeleteByProjectId(long id)
        {
            // Deletes every label of the project in one statement; a project with no labels leaves
            // the table unchanged.
            var filter = new List<string> {string.Format("\"ProjectId\"= {0}",id)};
            var where = SqlHelper.GetWhere(filter, " AND ");
            var sql = "DELETE FROM public.\"ProjectLabels\"" + " " + where;
			using (var db = GetConnection())
			{
				db.Execute(sql, new {}, commandType: CommandType.Text);
			}
        }
    }
}
