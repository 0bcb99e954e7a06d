/*
 * Stores and reads project attachment records in the PostgreSQL "ProjectAttachments" table through
 * Dapper, with each query opening its own connection from RepositoryBase.GetConnection. Every read
 * uses the shared Select text, which joins each attachment to its "Files" row to add MimeType and
 * Size. Save avoids duplicates through the Hash column: it fills in a hash when none is set,
 * inserts only when no row has that hash yet, and then reads back the Id of the matching row.
 * Deletes work by attachment id, by project, or by entity id and type.
 */
using Dapper;
using TORTELIO.Storage.Dal.Postgre;
using System.Collections.Generic;
using System.Data;
using TORTELIO.Storage.Server.Dal;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Projects;
using ProjectAttachment = TORTELIO.Storage.Server.Contracts.Projects.ProjectAttachment;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Projects
{
    public sealed class ProjectAttachmentRepository : RepositoryBase,IProjectAttachmentRepository
    {
        /// <summary>
        /// Shared column list for every read: the inner join on FileId means an attachment with no
        /// matching "Files" row is left out of every result built on this text.
        /// </summary>
        private const string Select = "SELECT pa.\"Id\","
            + "pa.\"EntityId\","
            + "pa.\"FileId\","
            + "pa.\"EntityType\","
            + "pa.\"OwnerId\","
            + "pa.\"Name\","
            + "pa.\"Hash\","
            + "pa.\"ProjectId\","
			+ "pa.\"Timestamp\","
            + "f.\"MimeType\","
            + "f.\"Size\" "
            + " FROM public.\"ProjectAttachments\" pa "
			+ " INNER JOIN public.\"Files\" f ON f.\"Id\"=pa.\"FileId\"";

        public ProjectAttachmentRepository(IConnectionProvider connectionProvider) : base(connectionProvider,ConstsRepositories.R7StorageServerConnection)
        {
        }



        public List<ProjectAttachment> GetByProjectId(long id)
        {
            // The project id goes in as the bound :id parameter, and SqlHelper.GetWhere turns this
            // single condition into the WHERE clause.
            var filter = new List<string> {"pa.\"ProjectId\" =:id"};
            var sql = Select + " " + SqlHelper.GetWhere(filter, " AND ");
			using (var ctx = GetConnection())
			{
				return ctx.Query<ProjectAttachment>(sql, new { id }, commandType: CommandType.Text).ToList();
			}
        }

        public ProjectAttachment Save(ProjectAttachment item)
        {
			using (var db = GetConnection())
			{
				// A blank or null Hash is derived from entity id, entity type and file id. For
				// example, EntityId 5 and FileId 9 hash the text "5_<EntityType name>_9", so
				// saving the same file on the same entity again gives the same hash.
				if (string.IsNullOrEmpty(item.Hash))
				{
					item.Hash = StringHelper.GetSha1Hash(string.Format("{0}_{1}_{2}", item.EntityId, item.EntityType, item.FileId));
				}
				// The INSERT adds a row only when no row has this Hash, and the following SELECT
				// returns the Id of the row that has it. Saving a duplicate therefore adds nothing
				// and leaves the stored Name, OwnerId and ProjectId of the first row unchanged.
				const string sql = "INSERT INTO public.\"ProjectAttachments\"  (\"ProjectId\",\"EntityId\",\"FileId\",\"EntityType\",\"OwnerId\",\"Name\",\"Hash\") "
					+ "SELECT :ProjectId,:EntityId,:FileId,:EntityType,:OwnerId,:Name,:Hash WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"ProjectAttachments\" AS c  WHERE c.\"Hash\"=:Hash);" +
					" SELECT \"Id\" FROM public.\"ProjectAttachments\" AS c  WHERE c.\"Hash\"=:Hash";

				// The Id read back is the new row's Id on first save, or the existing row's Id
				// when the hash was already stored.
				item.Id = db.ExecuteScalar<long>(sql, new
				{
					item.FileId,
					item.Hash,
					item.EntityId,
					item.Id,
					item.Name,
					EntityType = (int)item.EntityType,
					item.OwnerId,
					item.ProjectId
				}, commandType: CommandType.Text);
			}
			return item;
        }

        public List<ProjectAttachment> Get(List<long> entityIds, EntityTypes entityType)
        {
            // An empty id list returns an empty list without opening a connection.
            if (!entityIds.FastAny()) return new List<ProjectAttachment>(0);
            using (var db = GetConnection())
            {
                // The ids are joined into the IN list, so [3, 7] becomes IN (3,7). The enum is
                // bound as its int value.
                return db.Query<ProjectAttachment>(Select+" WHERE pa.\"EntityId\" IN ("+string.Join(",", entityIds)+") AND pa.\"EntityType\"=:entityType",new
                {
                    entityType = (int)entityType
                }, buffered: true, commandType: CommandType.Text).ToList();
            }
        }

        public ProjectAttachment Get(long id)
        {
			using (var db = GetConnection())
			{
				// Returns null when no attachment has this id.
				return db.Query<ProjectAttachment>(Select + " WHERE pa.\"Id\"=:id", new { id}, buffered: true, commandType: CommandType.Text).FirstOrDefault();
			}
        }

        public void Delete(long id)
        {
			using (var db = GetConnection())
			{
				db.Execute("DELETE FROM public.\"ProjectAttachments\" WHERE \"Id\"=:id", new { id });
			}
        }

        public void DeleteByProjectId(long id)
        {
			using (var db = GetConnection())
			{
				db.Execute("DELETE FROM public.\"ProjectAttachments\" WHERE \"ProjectId\"=:id", new { id });
			}
        }

        /// <summary>
        /// Removes every attachment of one entity, whatever project it belongs to.
        /// </summary>
        public void Delete(long entityId, EntityTypes entityType)
        {
            const string sql = "DELETE FROM public.\"ProjectAttachments\" "
                               + " WHERE \"EntityId\"=:entityId AND \"EntityType\"=:entityType";
            using (var db = GetConnection())
            {
                db.Execute(sql, new {entityId, entityType = (int) entityType}, commandType: CommandType.Text);
            }
        }
    }

}
