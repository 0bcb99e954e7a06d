/*
 * Persists user tasks in the Tasks table and task-to-file links in the TaskFiles table. Save
 * inserts or updates a task depending on whether Id is zero. Every task read builds a list of SQL
 * conditions with named parameters and hands it to the private GetData, which adds the shared
 * SELECT and runs the query. Each call opens and disposes its own connection.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;
using TORTELIO.Storage.Server.Dal;

using System.Linq;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Messages
{
    public sealed class TaskRepository : RepositoryBase, ITaskRepository
    {
        public TaskRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        public UserTask Save(UserTask item)
        {
            using (var dbConnection = GetConnection())
            {
                // A task with no owner is treated as owned by its creator. For example, UserId 7
                // with OwnerId 0 becomes OwnerId 7, and the returned item keeps that value.
                if (item.OwnerId == 0)
                    item.OwnerId = item.UserId;
                var param = new
                {
                    item.Id,
                    OwnerId = item.OwnerId,
                    item.ParentId,
                    Status = (int)item.Status,
                    Type = (int)item.Type,
                    item.UserId,
                    item.Percent,
                    item.Json
                };
                // New tasks get their Id from RETURNING. For existing tasks only Status and
                // Percent are updated, so other changed fields on the item are not written.
                if (item.Id == 0)
                    item.Id = dbConnection.ExecuteScalar<long>(
                        "INSERT INTO public.\"Tasks\" " +

                        " (\"UserId\" ,\"ParentId\",\"OwnerId\" ,\"Status\",\"Percent\" ,\"Type\",\"Json\" ) " +

                        " SELECT " +
                        " :UserId ,:ParentId,:OwnerId,:Status,:Percent ,:Type ,:Json" +
                        " RETURNING \"Id\";",

                        param, null, null, CommandType.Text);
                else
                    dbConnection.Execute("UPDATE public.\"Tasks\" SET \"Status\"=:Status,\"Percent\"=:Percent " +
                                         " WHERE \"Id\"=:Id", param, null, null, CommandType.Text);
            }

            return item;
        }
        public List<UserTask> Get(long userId, UserTaskStatus status, UserTaskType type)
        {
            // The enums are bound as ints, and all three conditions must hold.
            var param = new { userId, status = (int)status, type = (int)type };
            var condition = new List<string>(){"\"Status\"=:Status", "\"UserId\"=:userId", "\"Type\"=:type"};
            return GetData(condition, param);
        }
        public List<UserTask> Get(long userId, UserTaskStatus status)
        {
            var param = new { userId, status = (int)status };
            var condition = new List<string>() { "\"Status\"=:Status", "\"UserId\"=:userId" };
            return GetData(condition,param);
        }
        public List<UserTask> GetActive(long userId)
        {
            var param = new {userId};
            var condition = new List<string>() ;
            // These two status codes are written into the SQL text as integer literals rather than
            // bound as parameters, so the condition reads "Status" IN (2,1).
            var status = new List<int> {2, 1};
            condition.Add("\"Status\" IN (" + string.Join(",",status)+")");
            condition.Add("\"UserId\"=:userId" );
            return GetData(condition, param);
        }

        /// <summary>
        /// Always filters by user. type and parentId narrow the result only when given, though both
        /// are in the parameter object even when null. For example, GetAll(5, parentId: 9) queries
        /// UserId=5 AND ParentId=9 with no Type condition.
        /// </summary>
        public List<UserTask> GetAll(long userId, UserTaskType? type = null, long? parentId = null)
        {
            var param = new { userId, type = (int?)type , parentId };
            var condition = new List<string>() { "\"UserId\"=:userId" };
            if(type.HasValue)
                condition.Add("\"Type\"=:type");
            if (parentId.HasValue)
                condition.Add( "\"ParentId\" =:parentId");

            return GetData(condition, param);
        }
        
        

        /// <summary>
        /// A row matches only when both UserId and OwnerId equal userId and the Id matches. Returns
        /// null otherwise.
        /// </summary>
        public UserTask Get(long userId, long id)
        {
            var param = new {userId,id=(int)id};
            var condition = new List<string>()
            {
                 "\"UserId\"=:userId","\"OwnerId\"=:userId", "\"Id\"=:id"
            };
            return GetData(condition,param).FirstOrDefault();
        }

        /// <summary>
        /// The insert happens only when the task has no TaskFiles row yet. Once one link exists,
        /// later calls for the same task add nothing.
        /// </summary>
        public void AddLink(TaskLinked item)
        {
            using (var dbConnection = GetConnection())
                dbConnection.ExecuteScalar<long>(
                        "INSERT INTO public.\"TaskFiles\" " +

                        "(\"TaskId\",\"FileId\",\"UserId\") " +
                        " SELECT :taskId,:fileId,:userId " +
                        " WHERE (NOT EXISTS(SELECT \"TaskId\" FROM public.\"TaskFiles\" AS dd" +
                        "                     where dd.\"TaskId\"=:taskId)); ",
                        new
                        {
                            taskId = item.TaskId,
                            fileId = item.FileId,
                            userId = item.UserId
                        }, null, null, CommandType.Text);
        }
        /// <summary>
        /// Lists the file links of task id that belong to userId, or an empty list when there are
        /// none.
        /// </summary>
        public List<TaskLinked> GetLinks(long id, long userId)
        {
            using var dbConnection = GetConnection();
            var param = new DynamicParameters();
            param.Add(":userId", userId);
            param.Add(":id", id);

            return dbConnection.Query<TaskLinked>(
                "SELECT \"FileId\",\"UserId\",\"TaskId\" " +
                " FROM public.\"TaskFiles\" AS entity " +
                " WHERE entity.\"TaskId\"=:id AND entity.\"UserId\"=:userId"
                , param
            ).ToList();
        }

        /// <summary>
        /// Looks a task up by Id alone, with no user check. Returns null when none is found.
        /// </summary>
        public UserTask Get(long id)
        {
            var param = new { id=(int)id };
            var condition = new List<string>()
            {
                "\"Id\"=:id"
            };
            return GetData(condition, param).FirstOrDefault();
        }

        /// <summary>
        /// Appends the WHERE text that SqlHelper.GetWhere builds from the conditions and " AND ".
        /// The member names of o must match the named placeholders used in those conditions.
        /// </summary>
        private List<UserTask> GetData(List<string> condition,object o)
        {
            var query =
                "SELECT \"Id\", \"ParentId\"" +
                "  ,\"UserId\"" +
                "  ,\"OwnerId\" ,\"Status\"" +
                "  ,\"Type\",\"Json\"" +
                " FROM public.\"Tasks\"  " +
                SqlHelper.GetWhere(condition," AND ");
            using var dbConnection = GetConnection();
            return dbConnection.Query<UserTask>(query, o, null, true, null, CommandType.Text).ToList();
        }
    }
}
