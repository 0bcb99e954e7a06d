/*
 * Manages three related tables: attribute definitions in "ProjectAttributes", per-project links in
 * "ProjectAttributeLinks" and per-task values in "ProjectTaskAttributeValues". Definitions are
 * matched by a SHA-1 hash of name and value type, so Save(ProjectTaskAttribute) and
 * Get(ProjectTaskAttribute) reach the same row for the same pair, whatever Id the caller's object
 * holds. Links and values follow an insert-when-Id-is-zero, update-otherwise pattern. Update moves
 * a project's task values from one attribute to another after removing the project's link to the
 * old attribute. Each call opens its own connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Projects;
using ProjectTaskAttribute = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskAttribute;
using ProjectTaskAttributeValue = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskAttributeValue;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
	public sealed class ProjectTaskAttributeRepository : RepositoryBase, IProjectTaskAttributeRepository
	{
		/// <summary>
		/// Joining each value to its definition lets a value row carry the attribute's Name and
		/// ValueType without a second query.
		/// </summary>
		private const string Select =
			"SELECT ptav.\"Id\",ptav.\"Value\",ptav.\"AttributeId\",ptav.\"TaskId\",pa.\"Name\",pa.\"ValueType\" FROM public.\"ProjectTaskAttributeValues\" ptav INNER JOIN public.\"ProjectAttributes\" pa ON pa.\"Id\"=ptav.\"AttributeId\"";

		public ProjectTaskAttributeRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
			ConstsRepositories.R7StorageServerConnection)
		{

		}

		public void Update(long projectId, long oldAttributeId, long newAttributeId)
		{
			// The link to the old attribute is removed before the values are re-pointed; with
			// oldAttributeId zero or less, Delete drops its attribute filter and removes every
			// link of the project.
			Delete(projectId, oldAttributeId);
			
			var p = new
			{
				projectId = projectId,
				oldAttributeId = oldAttributeId,
				newAttributeId = newAttributeId
			};
			
			// The subquery limits the change to values of tasks that belong to the given project,
			// so the same attribute used in other projects keeps its values.
			var sql = "UPDATE  public.\"ProjectTaskAttributeValues\" SET \"AttributeId\"=:newAttributeId WHERE  \"TaskId\" IN (SELECT \"Id\" FROM public.\"ProjectTasks\" where \"ProjectId\"=:ProjectId ) AND  \"AttributeId\"=:oldAttributeId";

			using (var conn = GetConnection())
			{
				conn.Execute(sql, p ,commandType: CommandType.Text);
			}
		}

		public List<ProjectAttributeLink> Get(long projectId, long? attributeId = null)
		{
			var wheres = new List <string>();
			wheres.Add("pal.\"ProjectId\"=:projectId");

			// A null attributeId leaves only the project filter, returning every attribute linked
			// to the project.
			if (attributeId != null)
			{
				wheres.Add("pal.\"AttributeId\"=:attributeId");
			}
			
			var where = SqlHelper.GetWhere(wheres, " AND ");
			
			var sql = $"SELECT pal.\"ProjectId\",pal.\"AttributeId\",pal.\"Values\",pa.\"Name\",pa.\"ValueType\",pa.\"Hash\" FROM public.\"ProjectAttributeLinks\" pal INNER JOIN public.\"ProjectAttributes\" pa ON pa.\"Id\"=pal.\"AttributeId\" {where}";

			using (var conn = GetConnection())
			{
				var p = new
				{
					projectId = projectId,
					attributeId = attributeId
				};
				
				return conn.Query<ProjectAttributeLink>(sql, p, commandType: CommandType.Text)
					.ToList();
			}
		}

		public List<ProjectTaskAttribute> Get(long attributeId)
		{
			// The filter is on the primary key column, yet the result is returned as a list.
			var where = SqlHelper.GetWhere(new List<string>
			{
				"\"Id\"=:attributeId"
			}, " AND ");
			
			var sql = $"SELECT \"Id\",\"Name\",\"ValueType\",\"Hash\" FROM public.\"ProjectAttributes\"  {where}";

			using (var conn = GetConnection())
			{
				return conn.Query<ProjectTaskAttribute>(sql, new {attributeId = attributeId} , commandType: CommandType.Text)
					.ToList();
			}
		}

		public ProjectTaskAttribute Get(ProjectTaskAttribute item)
		{
			var wheres = new List<string>();
			wheres.Add("\"Hash\"=:hash");
			
			// The hash comes from Name and ValueType only, so the caller's Id plays no part in the
			// lookup; null is returned when no definition matches.
			var hash = GetSha1Hash(item);
			var where = SqlHelper.GetWhere(wheres, " AND ");
			
			var sql = $"SELECT \"Id\",\"Name\",\"ValueType\",\"Hash\" FROM public.\"ProjectAttributes\" {where}";

			using (var conn = GetConnection())
			{
				return conn.Query<ProjectTaskAttribute>(sql, new { hash }, commandType: CommandType.Text)
					.FirstOrDefault();
			}
		}

		public ProjectTaskAttribute Save(ProjectTaskAttribute item)
		{
			// The computed hash is stored on the caller's item as well as in the row.
			item.Hash = GetSha1Hash(item);
			
			var parameters = new
			{
				Id = item.Id,
				Name = item.Name,
				ValueType = item.ValueType,
				Hash = item.Hash
			};

			const string select = "SELECT \"Id\" FROM public.\"ProjectAttributes\" pta where pta.\"Hash\"=:Hash";
			
			using (var conn = GetConnection())
			{
				// The insert runs only when no row with this hash exists, and the trailing SELECT
				// supplies the Id in both cases; saving the same name and value type twice
				// therefore yields the same Id and one row, and any Id on the incoming item is
				// overwritten.
				item.Id = conn.ExecuteScalar<long>(
					$"INSERT INTO public.\"ProjectAttributes\"(\"Name\",\"ValueType\",\"Hash\") SELECT :Name,:ValueType,:Hash WHERE NOT EXISTS({select});{select};",
					parameters, commandType: CommandType.Text);
			}
			
			return item;
		}

		private static string GetSha1Hash(ProjectTaskAttribute item)
		{
			// Name and ValueType are joined with an underscore before hashing, so two attributes
			// differing only in Id produce the same hash.
			return StringHelper.GetSha1Hash($"{item.Name}_{item.ValueType}");
		}

		public ProjectTaskAttributeValue Save(ProjectTaskAttributeValue item)
		{
			var parameters = new
			{
				Id = item.Id,
				Value = item.Value,
				AttributeId = item.AttributeId,
				TaskId = item.TaskId
			};

			using (var conn = GetConnection())
			{
				// A zero Id inserts and stores the generated key on the item; any other Id updates
				// the existing row.
				if (item.Id == 0)
				{
					item.Id = conn.ExecuteScalar<long>("INSERT INTO public.\"ProjectTaskAttributeValues\"(\"Value\",\"AttributeId\",\"TaskId\") SELECT :Value,:AttributeId,:TaskId RETURNING \"Id\";",
						parameters, commandType: CommandType.Text);
				}
				else
				{
					// Only Value changes on update; the attribute and task a value belongs to stay
					// fixed.
					conn.Execute(
						"UPDATE public.\"ProjectTaskAttributeValues\" SET \"Value\" = :Value  WHERE \"Id\"=:Id",
						parameters, commandType: CommandType.Text);
				}
			}
			
			return item;
		}
		
		public ProjectAttributeLink Save(ProjectAttributeLink item)
		{
			var parameters = new
			{
				Id = item.Id,
				ProjectId = item.ProjectId,
				AttributeId = item.AttributeId,
				Values = item.Values
			};

			using (var conn = GetConnection())
			{
				if (item.Id == 0)
				{
					item.Id = conn.ExecuteScalar<long>("INSERT INTO public.\"ProjectAttributeLinks\"(\"ProjectId\",\"AttributeId\",\"Values\") SELECT :ProjectId,:AttributeId,:Values RETURNING \"Id\";",
						parameters, commandType: CommandType.Text);
				}
				else
				{
					// Only the Values column changes on update; project and attribute stay as
					// inserted.
					conn.Execute(
						"UPDATE public.\"ProjectAttributeLinks\" SET \"Values\" = :Values  WHERE \"Id\"=:Id",
						parameters, commandType: CommandType.Text);
				}
			}
			
			return item;
		}

		public List<ProjectTaskAttributeValue> GetByTaskId(long taskId)
		{
			var where = SqlHelper.GetWhere(new List<string>{"ptav.\"TaskId\"=:taskId" }, " AND ");

			var sql = $"{Select} {where}";

			using (var conn = GetConnection())
			{
				var parameters = new
				{
					taskId = taskId
				};

				return conn.Query<ProjectTaskAttributeValue>(sql,
					parameters ,commandType: CommandType.Text).ToList();
			}
		}

		public void Delete(long projectId, long attId)
		{
			var wheres = new List<string>();
			wheres.Add("\"ProjectId\"=:projectId");

			// An attId of zero or less drops the attribute condition, so every link of the project
			// is deleted.
			if (attId > 0)
			{
				wheres.Add("\"AttributeId\"=:AttributeId");
			}
			
			var where = SqlHelper.GetWhere(wheres, " AND ");
			
			var sql = $"DELETE FROM public.\"ProjectAttributeLinks\" {where}";

			var p = new
			{
				projectId = projectId,
				AttributeId = attId
			};
			
			using (var conn = GetConnection())
			{
				conn.Execute(sql, p ,commandType: CommandType.Text);
			}
		}

		public void DeleteValue(long taskId, long attId)
		{
			// Removes the value of one attribute for one task, leaving the attribute's link to the
			// project in place.
			var sql = $"DELETE FROM public.\"ProjectTaskAttributeValues\" WHERE \"TaskId\"=:TaskId AND \"AttributeId\"=:AttributeId";

			var p = new
			{
				TaskId = taskId,
				AttributeId = attId
			};
			
			using (var conn = GetConnection())
			{
				conn.Execute(sql, p ,commandType: CommandType.Text);
			}
		}
	}
}
