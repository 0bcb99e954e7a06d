/*
 * Reads and writes task activity rows in the PostgreSQL "ProjectTaskActivities" table through
 * Dapper, opening a new connection from the base class for each call and disposing it before
 * returning. Save inserts when Id is zero and updates otherwise, stamping the current UTC time
 * first. Reads share the Select column list and filter by ids, task, type, project or a single id.
 * Deletes remove rows by project or by an id list, and UpdateHasAttachment changes one flag alone.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Projects;
using ProjectTaskActivity = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskActivity;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
	public sealed class ProjectTaskActivityRepository : RepositoryBase, IProjectTaskActivityRepository
	{
		/// <summary>
		/// Dapper maps result columns to properties by name, so these column names must match the
		/// ProjectTaskActivity property names.
		/// </summary>
		private const string Select =
			"SELECT \"Id\",\"HasAttachments\",\"Description\",\"Json\",\"ParentId\",\"AuthorId\",\"Type\",\"ProjectId\",\"TaskId\",\"Timestamp\" FROM public.\"ProjectTaskActivities\"";

		public ProjectTaskActivityRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
			ConstsRepositories.R7StorageServerConnection)
		{

		}

		public ProjectTaskActivity Save(ProjectTaskActivity item)
		{
			// The timestamp is written onto the caller's own object, so after Save the returned
			// item holds the value that was stored, on insert and on update alike.
			item.Timestamp = System.DateTime.UtcNow;
			var parameters = new
			{
				Id = item.Id,
				ParentId = item.ParentId,
				Json = item.Json,
				TaskId = item.TaskId,
				ProjectId = item.ProjectId,
				HasAttachments = item.HasAttachments,
				Description = item.Description,
				AuthorId = item.AuthorId,
				Type = (int)item.Type,
				Timestamp = item.Timestamp
			};

			using (var conn = GetConnection())
			{
				// Id zero marks a new row; RETURNING hands back the generated key, which replaces
				// item.Id so later saves of the same object take the update branch.
				if (item.Id == 0)
				{
					item.Id = conn.ExecuteScalar<long>("INSERT INTO public.\"ProjectTaskActivities\"(\"TaskId\",\"HasAttachments\",\"Description\",\"Json\",\"ParentId\",\"AuthorId\",\"Type\",\"ProjectId\", \"Timestamp\") SELECT :TaskId,:HasAttachments,:Description,:Json,:ParentId,:AuthorId, :Type,:ProjectId,:Timestamp RETURNING \"Id\";",
						parameters, commandType: CommandType.Text);
				}
				else
				{
					// Only Description, Json and Timestamp change here; task, project, parent,
					// author, type and the attachment flag keep their inserted values, and
					// HasAttachments is changed only through UpdateHasAttachment.
					conn.Execute(
						"UPDATE public.\"ProjectTaskActivities\" SET \"Description\" = :Description,\"Json\" = :Json,\"Timestamp\"=:Timestamp  WHERE \"Id\"=:Id",
						parameters, commandType: CommandType.Text);
				}
			}
			
			return item;
		}

		public List<ProjectTaskActivity> Get(ProjectTaskActivityRequest request)
		{
			var wheres = new List<string>();

			// When ids are given they replace the task filter entirely, so request.TaskId is
			// ignored; for example ids 3 and 7 give "Id" IN (3,7) with no TaskId condition.
			if (request.Ids.FastAny())
			{
				wheres.Add($"\"Id\" IN ({string.Join(",", request.Ids)})");
			}
			else
			{
				wheres.Add("\"TaskId\"=:TaskId");
			}

			if (request.Types.FastAny())
			{
				// The types are joined into the SQL text as they format to strings and are
				// combined with the id or task filter by AND.
				wheres.Add($"\"Type\" IN ({string.Join(",", request.Types)})");
			}
			
			var where = SqlHelper.GetWhere(wheres, " AND ");
			
			// Highest Id first, which lists the most recently inserted activities first.
			var sql = $"{Select} {where} ORDER BY \"Id\" DESC";

			using (var conn = GetConnection())
			{
				// TaskId is always bound, even when the id filter made the SQL not reference it.
				return conn.Query<ProjectTaskActivity>(sql, new { TaskId = request.TaskId },
						commandType: CommandType.Text)
					.ToList();
			}
		}

		public void DeleteProject(long projectId)
		{
			var where = SqlHelper.GetWhere(new List<string>
			{
				$"\"ProjectId\"={projectId}"
			}, " AND ");
			
			var sql = $"DELETE FROM public.\"ProjectTaskActivities\" {where}";

			using (var conn = GetConnection())
			{
				conn.Execute(sql, null,commandType: CommandType.Text);
			}
		}

		public void Delete(List<long> ids)
		{
			// Returning early avoids building an empty "IN()" list and skips opening a connection.
			if (!ids.FastAny())
			{
				return;
			}
			
			var where = SqlHelper.GetWhere(new List<string>
			{
				$"\"Id\" IN({string.Join(",", ids)})"
			}, " AND ");
			
			var sql = $"DELETE FROM public.\"ProjectTaskActivities\" {where}";

			using (var conn = GetConnection())
			{
				conn.Execute(sql, null,commandType: CommandType.Text);
			}
		}

		public List<ProjectTaskActivity> GetByProjectId(long id)
		{
			var where = SqlHelper.GetWhere(new List<string>{"\"ProjectId\" =:id" }, " AND ");
			
			// No ORDER BY, so the row order is whatever the database returns.
			var sql = $"{Select} {where}";

			using (var conn = GetConnection())
			{
				return conn.Query<ProjectTaskActivity>(sql, new {id = id} ,commandType: CommandType.Text).ToList();
			}
		}

		public ProjectTaskActivity Get(long id)
		{
			var where = SqlHelper.GetWhere(new List<string>{"\"Id\"=:id" }, " AND ");
			
			var sql = $"{Select} {where}";

			using (var conn = GetConnection())
			{
				// FirstOrDefault yields null when no row has this id.
				return conn.Query<ProjectTaskActivity>(sql, new {id = id} ,commandType: CommandType.Text).FirstOrDefault();
			}
		}

		/// <summary>
		/// Only the flag changes; Timestamp is left as it was.
		/// </summary>
		public void UpdateHasAttachment(long id, bool has)
		{
			var sql = "UPDATE public.\"ProjectTaskActivities\" SET \"HasAttachments\"=:HasAttachments WHERE \"Id\"=:Id";
			
			var p = new
			{
				Id = id,
				HasAttachments = has
			};
			
			using (var conn = GetConnection())
			{
				conn.Execute(sql, p ,commandType: CommandType.Text);
			}
		}
	}
}
