/*
 * Reads and writes project tasks, their links and their types in PostgreSQL through Dapper, with
 * each method opening its own connection from RepositoryBase.GetConnection and disposing it before
 * it returns. Save, SaveLink and the type-list Save share one pattern: an Id of 0 means insert and
 * take the new Id from RETURNING, and any other Id means update that row. The filtered reads
 * Get(request) and GetCounters both build their WHERE clause through GetCondition, so one request
 * yields the same set of rows for both. Id lists are joined straight into IN lists, and an empty
 * list either returns at once or yields an empty result.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Projects;
using ProjectTask = TORTELIO.Storage.Server.Contracts.Projects.ProjectTask;
using ProjectTaskLink = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskLink;


namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectTaskRepository : RepositoryBase, IProjectTaskRepository
    {
        /// <summary>
        /// Column list shared by every task read; Dapper fills ProjectTask properties by matching
        /// these column names.
        /// </summary>
        private const string Select = @"SELECT ""Order"",""HasAttachments"",""Id"",""Key"",""ProjectId"",""TypeId"",""AuthorId"",""ParentId"",""PerformerId"",""PerformerRoleId"",""Priority"",""Status"",""Title"",""Description"",""SprintId"",""Updated"",""Estimated"",""TimeLeft"",""TimeSpent"",""HasLinks"",""HasAttributes"",""Timestamp"",""StartDate"",""EndDate"",""DueDate"" FROM public.""ProjectTasks""";
        /// <summary>
        /// Used by GetTypes; GetTypesByIds writes out the same column list inline.
        /// </summary>
        private const string SelectTypes = @"SELECT ""Id"",""Name"", ""Color"", ""ImageId"",""IconId"",""Icon"", ""ProjectId"",""Type"" FROM public.""ProjectTaskTypes""";

        /// <summary>
        /// The connection name constant passed to the base chooses which configured database every
        /// method here talks to.
        /// </summary>
        public ProjectTaskRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        public ProjectTask Save(ProjectTask item)
        {
            // One anonymous parameter object serves both branches; Dapper binds only the members
            // whose :Name appears in the SQL that runs.
            var parameter = new
            {
                item.Id,
                item.TypeId,
                item.AuthorId,
                item.ParentId,
                item.PerformerId,
                item.PerformerRoleId,
                item.Priority,
                item.Key,
                item.Status,
                item.Title,
                item.Description,
                item.SprintId,
                item.ProjectId,
                item.Timestamp,
                item.Updated,
                item.Estimated,
                item.TimeLeft,
                item.TimeSpent,
                item.HasLinks,
                item.HasAttributes,
                item.HasAttachments,
                item.StartDate,
                item.EndDate,
                item.Order,
                item.DueDate
            };

            using (IDbConnection dbConnection = GetConnection())
            {
                // An Id of 0 marks a new task; the generated Id is written back into the same
                // object that the method returns.
                if (item.Id == 0)
                {
                    // Id, Timestamp and HasAttachments are left out of the insert column list, so
                    // the caller's values for them are not stored.
                    item.Id = dbConnection.ExecuteScalar<long>(@"INSERT INTO public.""ProjectTasks""(""Order"",""Key"",""ProjectId"",""TypeId"",""AuthorId"",""ParentId"",""PerformerId"",""PerformerRoleId"",""Priority"",""Status"",""Title"",""Description"",""SprintId"",""Updated"",""Estimated"",""TimeLeft"",""TimeSpent"",""HasLinks"",""HasAttributes"",""StartDate"",""EndDate"",""DueDate"") SELECT :Order,:Key,:ProjectId, :TypeId,:AuthorId,:ParentId,:PerformerId,:PerformerRoleId, :Priority,:Status,:Title,:Description,:SprintId,:Updated,:Estimated,:TimeLeft,:TimeSpent,:HasLinks,:HasAttributes,:StartDate,:EndDate,:DueDate RETURNING ""Id"";", parameter);
                }
                else
                {
                    // The update sets Updated to the server's UTC time rather than the caller's
                    // value, and leaves Order, AuthorId, HasLinks, HasAttributes and
                    // HasAttachments as they are; those change only through UpdateOrder and the
                    // UpdateHas* methods.
                    dbConnection.Execute(@"UPDATE public.""ProjectTasks"" SET ""Key""=:Key,""ProjectId""=:ProjectId,""TypeId"" = :TypeId,""Description"" = :Description,""ParentId"" = :ParentId,""PerformerRoleId""=:PerformerRoleId,""PerformerId"" =:PerformerId,""Status""=:Status,""Priority""=:Priority,""Title""=:Title,""SprintId""=:SprintId,""Updated""= timezone('utc', now()),""Estimated""=:Estimated,""TimeLeft""=:TimeLeft,""TimeSpent""=:TimeSpent,""StartDate""=:StartDate,""EndDate""=:EndDate,""DueDate""=:DueDate  WHERE ""Id""=:Id", parameter);
                }
            }

            return item;
        }

        /// <summary>
        /// Moves every task in every project from one status to another, for example when a status
        /// is removed; a null newStatusId writes NULL.
        /// </summary>
        public void UpdateStatus(long oldStatusId, long? newStatusId)
        {
            var parameter = new
            {
                oldStatusId,
                newStatusId,
            };
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(@"UPDATE public.""ProjectTasks"" SET ""Status""=:newStatusId WHERE ""Status""=:oldStatusId;", parameter);
            }
        }

        /// <summary>
        /// An empty projectIds list returns without touching the database, which also keeps the IN
        /// list from being empty.
        /// </summary>
        public void ResetUser(List<long> projectIds, long oldUserId, long? newUserId = null)
        {
            if (!projectIds.Any())
            {
                return;
            }

            // Only tasks in the listed projects are changed; with newUserId left null, the
            // matching tasks end up with no performer.
            var sql = $@"UPDATE public.""ProjectTasks"" SET ""PerformerId""=:newUserId WHERE ""PerformerId""=:oldUserId AND ""ProjectId"" IN ({string.Join(",", projectIds)});";

            var parameter = new
            {
                oldUserId = oldUserId,
                newUserId = newUserId,
            };
            using IDbConnection dbConnection = GetConnection();
            dbConnection.Execute(sql, parameter);
        }

        /// <summary>
        /// Both lists must be non-empty; if either is empty the method returns and no row is
        /// changed.
        /// </summary>
        public void ResetRole(List<long> projectIds, List<long> roleIds, long? newId = null)
        {
            if (!projectIds.Any())
            {
                return;
            }

            if (!roleIds.Any())
            {
                return;
            }

            // Clears or replaces the role on tasks whose role is any of roleIds, but only inside
            // the listed projects.
            var sql = $@"UPDATE public.""ProjectTasks"" SET ""PerformerRoleId""=:newId WHERE ""PerformerRoleId"" IN ({string.Join(",", roleIds)}) AND ""ProjectId"" IN ({string.Join(",", projectIds)});";

            var parameter = new
            {
                newId = newId,
            };
            using IDbConnection dbConnection = GetConnection();
            dbConnection.Execute(sql, parameter);
        }

        /// <summary>
        /// The HasLinks, HasAttributes and HasAttachments flags are changed only through this
        /// method and the two below, because Save's UPDATE leaves them out.
        /// </summary>
        public void UpdateHasAttachment(long id, bool has)
        {
            var parameter = new
            {
                id,
                HasAttachments = has,
            };
            using IDbConnection dbConnection = GetConnection();
            dbConnection.Execute(@"UPDATE public.""ProjectTasks"" SET ""HasAttachments""=:HasAttachments WHERE ""Id""=:Id", parameter);
        }

        public void UpdateHasLink(long id, bool has)
        {
            var parameter = new
            {
                id,
                HasLinks = has,
            };
            using IDbConnection dbConnection = GetConnection();
            dbConnection.Execute(@"UPDATE public.""ProjectTasks"" SET ""HasLinks""=:HasLinks WHERE ""Id""=:Id", parameter);
        }

        public void UpdateHasAttribute(long id, bool has)
        {
            var parameter = new
            {
                id,
                HasAttributes = has,
            };
            using IDbConnection dbConnection = GetConnection();
            dbConnection.Execute(@"UPDATE public.""ProjectTasks"" SET ""HasAttributes""=:HasAttributes WHERE ""Id""=:Id", parameter);
        }

        /// <summary>
        /// Returns the tasks that match every filter set on the request, sorted by ProjectId
        /// ascending and, within each project, by Id descending.
        /// </summary>
        public List<ProjectTask> Get(GetProjectTaskRequest request)
        {
            // GetCondition fills p with the bound values (parent id and search text) that the
            // conditions refer to, so p must go into the same query as sqlWhere.
            var sqlWhere = SqlHelper.GetWhere(GetCondition(request, out var p), " AND ");

            string query =
                $@"{Select} {sqlWhere} ORDER By ""ProjectId"", ""Id"" DESC";
            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<ProjectTask>(query, p).ToList();
            }
        }

        /// <summary>
        /// Counts the matching tasks per project with the same filters as Get; each Counters row
        /// carries the ProjectId as Id and the number of its tasks as TotalCount.
        /// </summary>
        public List<Counters> GetCounters(GetProjectTaskRequest request)
        {
            var sqlWhere = SqlHelper.GetWhere(GetCondition(request, out var p), " AND ");

            string query =
                $@"SELECT ""ProjectId"" as Id, Count(*) as TotalCount FROM public.""ProjectTasks""{sqlWhere} GROUP BY ""ProjectId""";
            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<Counters>(query, p).ToList();
            }
        }


        /// <summary>
        /// Returns one SQL condition per request filter that is set, and unset filters add nothing;
        /// for example, Statuses {1,3} plus ParentId 5 gives "Status" IN (1,3) and
        /// "ParentId"=:parentId, with parentId bound to 5 in p.
        /// </summary>
        private static List<string> GetCondition(GetProjectTaskRequest request,out DynamicParameters p)
        {

            var sqlWhere = new List<string>();
            p = new DynamicParameters();
            if (request.Statuses.FastAny())
            {
                // Statuses are cast to int, so the stored numeric value of each status is written
                // into the IN list.
                sqlWhere.Add($@"""Status"" IN ({string.Join(",", request.Statuses.Select(x => (int) x))})");
            }

            if (request.ParentId != null)
            {
                sqlWhere.Add($@"""ParentId""=:parentId");
                p.Add($@":parentId", request.ParentId.Value);
            }

            if (request.ProjectIds.FastAny())
            {
                sqlWhere.Add($@"""ProjectId"" IN ({string.Join(",", request.ProjectIds)})");
            }

            if (request.SprintIds.FastAny())
            {
                sqlWhere.Add($@"""SprintId"" IN ({string.Join(",", request.SprintIds)})");
            }

            if (request.AuthorIds.FastAny())
            {
                sqlWhere.Add($@"""AuthorId"" IN ({string.Join(",", request.AuthorIds)})");
            }

            if (request.PerformerIds.FastAny())
            {
                sqlWhere.Add($@"""PerformerId"" IN ({string.Join(",", request.PerformerIds)})");
            }

            // Whitespace-only search text is ignored, the same as no search text.
            if (!string.IsNullOrWhiteSpace(request.Like))
            {
                // Wrapping the text in % makes ILIKE a case-insensitive substring match; one bound
                // value is used for Title, Description and Key alike.
                p.Add($@":like", "%" + request.Like + "%");
                sqlWhere.Add($"(\"Title\" ILIKE :like OR \"Description\" ILIKE :like OR \"Key\" ILIKE :like)");
            }

            return sqlWhere;
        }

        /// <summary>
        /// Returns null when no task has this Id.
        /// </summary>
        public ProjectTask Get(long id)
        {
            var sqlWhere = SqlHelper.GetWhere(new List<string>()
            {
                $@"""Id""=:id"

            });
            var sql = $@"{Select} {sqlWhere}";
            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<ProjectTask>(sql, new
                {
                    id,
                }).FirstOrDefault();
            }
        }

        public List<ProjectTask> Get(List<long> ids)
        {
            // An empty id list gives back a new empty list without opening a connection.
            if (!ids.FastAny())
            {
                return new List<ProjectTask>();
            }
            var sqlWhere = SqlHelper.GetWhere(new List<string>()
            {
                $@"""Id"" IN ({string.Join(",",ids)})"

            });
            var sql = $@"{Select} {sqlWhere}";
            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<ProjectTask>(sql, null).ToList();
            }
        }

        /// <summary>
        /// Frees a slot and then places the task in it: every task in the project at or after
        /// newOrder moves down by one, then the task takes newOrder. With orders 1,2,3 and a move
        /// to 2, the other tasks holding 2 and 3 become 3 and 4, and the task gets 2.
        /// </summary>
        public void UpdateOrder(long projectId,long id, long newOrder)
        {
            using (IDbConnection dbConnection = GetConnection())
            {
                // Both statements go in one command, so they run in this order on one connection;
                // swapping them would push the moved task past newOrder as well.
                var query = string.Format(@"UPDATE public.""ProjectTasks"" SET ""Order""=""Order""+1 WHERE  ""ProjectId""={0} AND ""Order"">={1};", projectId,newOrder) +
                            string.Format(@"UPDATE public.""ProjectTasks"" SET ""Order""={0} WHERE  ""Id""={1}; ", newOrder, id);
                dbConnection.Execute(query,new
                {
                    id
                });
            }
        }

        /// <summary>
        /// Gives the Order for a new task in the project as the highest current Order plus one; if
        /// the highest is 7, it returns 8.
        /// </summary>
        public long GetNextOrder(long projectId)
        {
            using (IDbConnection dbConnection = GetConnection())
            {
                var query = string.Format(@"SELECT MAX(""Order"") FROM public.""ProjectTasks""   WHERE  ""ProjectId""={0}; ", projectId);
                return dbConnection.ExecuteScalar<long>(query)+1;
            }
        }

        /// <summary>
        /// Looks a task up by its Key and returns the first match, or null when no task has that
        /// key.
        /// </summary>
        public ProjectTask Get(string key)
        {
            var sqlWhere = SqlHelper.GetWhere(new List<string>()
            {
                $@"""Key""=:key"

            });
            var sql = $@"{Select} {sqlWhere}";
            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<ProjectTask>(sql, new
                {
                    key,
                }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Removes only the task rows; links that point to these tasks are removed through
        /// DeleteLinkByTaskIds.
        /// </summary>
        public void Delete(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return;
            }
            var sqlWhere = SqlHelper.GetWhere(new List<string>()
            {
                $@"""Id"" IN({string.Join(",", ids)})"

            });
            var sql = $@"DELETE FROM public.""ProjectTasks"" {sqlWhere}";
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(sql);
            }
        }

        /// <summary>
        /// One WHERE clause on ProjectId is reused for both tables, so the project's tasks and its
        /// task links are deleted in a single command.
        /// </summary>
        public void DeleteByProjectId(long id)
        {
            var sqlWhere = SqlHelper.GetWhere(new List<string>()
            {
                $@"""ProjectId""={id}"

            });
            var sql = $@"DELETE FROM public.""ProjectTasks"" {sqlWhere};DELETE FROM public.""ProjectTaskLinks"" {sqlWhere};";
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(sql);
            }
        }

        /// <summary>
        /// Returns the project's own types together with the types whose ProjectId is NULL, which
        /// are offered to every project.
        /// </summary>
        public List<ProjectTaskType> GetTypes(long projectId)
        {
            var sql = $"{SelectTypes} WHERE \"ProjectId\"={projectId} OR \"ProjectId\" IS NULL";
            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<ProjectTaskType>(sql).ToList();
            }

        }

        /// <summary>
        /// Returns an empty list without querying when no ids are given.
        /// </summary>
        public List<ProjectTaskType> GetTypesByIds(List<long> ids)
        {
            if (!ids.Any())
            {
                return new List<ProjectTaskType>();
            }
            string idsReq = string.Join(",", ids);
            var sql = $@"SELECT ""Id"",""Name"", ""Color"", ""ImageId"",""IconId"",""Icon"", ""ProjectId"",""Type"" FROM public.""ProjectTaskTypes""  WHERE ""Id"" IN({idsReq})" ?? "";

            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<ProjectTaskType>(sql).ToList();
            }
        }

        /// <summary>
        /// An empty id list returns without running a statement.
        /// </summary>
        public void DeleteTypes(List<long> ids)
        {
            if (!ids.Any())
            {
                return;
            }
            string idsReq = string.Join(",", ids);
            var sql = $@"DELETE FROM public.""ProjectTaskTypes"" WHERE ""Id"" IN({idsReq})" ?? "";
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(sql);
            }
        }

        /// <summary>
        /// Follows the same rule as Save: an Id of 0 inserts the link and stores the new Id on the
        /// item, and any other Id overwrites the existing link row.
        /// </summary>
        public ProjectTaskLink SaveLink(ProjectTaskLink item)
        {
            var parameter = new
            {
                item.Id,
                item.FromId,
                item.Type,
                item.ToId,
                item.ProjectId
            };

            using (IDbConnection dbConnection = GetConnection())
            {
                if (item.Id == 0)
                {
                    item.Id = dbConnection.ExecuteScalar<long>(@"INSERT INTO public.""ProjectTaskLinks""(""ToId"",""FromId"",""ProjectId"",""Type"") SELECT :ToId,:FromId,:ProjectId, :Type RETURNING ""Id"";", parameter);
                }
                else
                {
                    dbConnection.Execute(@"UPDATE public.""ProjectTaskLinks"" SET ""ToId"" = :ToId,""FromId"" = :FromId,""Type"" = :Type,""ProjectId""=:ProjectId  WHERE ""Id""=:Id", parameter);
                }
            }

            return item;
        }
        /// <summary>
        /// Returns every link in which any of the given tasks takes part, whether as the FromId or
        /// the ToId end, so a link between two listed tasks comes back once.
        /// </summary>
        public List<ProjectTaskLink> GetLinks(List<long> taskIds)
        {
            if (!taskIds.Any())
            {
                return new List<ProjectTaskLink>();
            }
            var ids = string.Join(",", taskIds);
            var sql = $@"SELECT ""Id"",""ToId"",""FromId"",""ProjectId"",""Type"" FROM public.""ProjectTaskLinks""  WHERE ""FromId"" IN({ids}) OR ""ToId"" IN({ids})";

            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<ProjectTaskLink>(sql).ToList();
            }
        }

        /// <summary>
        /// Returns null when no link has this Id.
        /// </summary>
        public ProjectTaskLink GetLinkById(long id)
        {
            var sql = $@"SELECT ""Id"",""ToId"",""FromId"",""ProjectId"",""Type"" FROM public.""ProjectTaskLinks""   WHERE ""Id""={id}";

            using (IDbConnection dbConnection = GetConnection())
            {
                return dbConnection.Query<ProjectTaskLink>(sql).FirstOrDefault();
            }
        }

        /// <summary>
        /// Deletes links by their own Ids, unlike DeleteLinkByTaskIds, which matches on the ids of
        /// the tasks at either end.
        /// </summary>
        public void DeleteLink(List<long> ids)
        {
            if (!ids.Any())
            {
                return;
            }
            string idsReq = string.Join(",", ids);
            var sql = $@"DELETE FROM public.""ProjectTaskLinks"" WHERE ""Id"" IN({idsReq})" ?? "";
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(sql);
            }
        }

        /// <summary>
        /// Removes every link stored under the project, whichever tasks it joins.
        /// </summary>
        public void DeleteLinks(long projectId)
        {
            var sql = $@"DELETE FROM public.""ProjectTaskLinks"" WHERE ""ProjectId""={projectId}" ?? "";
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(sql);
            }
        }

        /// <summary>
        /// Matches both ends of a link, so any link that touches one of these tasks is removed.
        /// </summary>
        public void DeleteLinkByTaskIds(List<long> ids)
        {
            if (!ids.Any())
            {
                return;
            }
            string idsReq = string.Join(",", ids);
            var sql = $@"DELETE FROM public.""ProjectTaskLinks"" WHERE ""FromId"" IN({idsReq}) OR ""ToId"" IN({idsReq})" ?? "";
            using (IDbConnection dbConnection = GetConnection())
            {
                dbConnection.Execute(sql);
            }
        }

        /// <summary>
        /// Each type is inserted (Id 0) or updated on its own connection, one after another; the
        /// new Ids are written into the same objects, and the input list is returned.
        /// </summary>
        public List<ProjectTaskType> Save(List<ProjectTaskType> items)
        {
            foreach (var typeItem in items)
            {
                var parameter = new
                {
                    typeItem.Id,
                    typeItem.Name,
                    typeItem.ProjectId,
                    typeItem.Color,
                    typeItem.Icon,
                    typeItem.IconId,
                    typeItem.ImageId,
                    Type = typeItem.Type,
                    
                };

                using (IDbConnection dbConnection = GetConnection())
                {
                    if (typeItem.Id == 0)
                    {
                        typeItem.Id = dbConnection.ExecuteScalar<long>(@"INSERT INTO public.""ProjectTaskTypes""(""Name"", ""Color"", ""IconId"",""Icon"",""ImageId"", ""ProjectId"",""Type"") SELECT :Name, :Color, :IconId,:Icon,:ImageId, :ProjectId,:Type RETURNING ""Id"";", parameter);
                    }
                    else
                    {
                        dbConnection.Execute(@"UPDATE public.""ProjectTaskTypes"" SET  ""IconId""=:IconId,""Name""=:Name, ""Color""=:Color, ""Icon""=:Icon,""ImageId""=:ImageId, ""ProjectId""=:ProjectId,""Type""=:Type  WHERE ""Id""=:Id", parameter);
                    }
                }

                
            }

            return items;
        }
    }
}
