/*
 * Reads and writes mail folders in the PostgreSQL "EmailFolders" table with Dapper. Save assigns
 * each folder a content hash from owner, name and parent and uses it to insert only new folders,
 * or updates a folder that already has an Id. Separate updates change a folder's status or its
 * UidValidity and UidNext values. Reads look folders up by Id, external id, name, owner, parent or
 * user email, and Delete removes a folder with its messages and their attachments.
 */
#region Usings

using Npgsql;
using TORTELIO.Storage.Server.Dal;
using System.Collections.Generic;
using static Dapper.SqlMapper;
using TORTELIO.Storage.Server.Dal.Emails;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using System.Linq;

#endregion

namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
    public sealed class EmailFolderRepository : RepositoryBase, IEmailFolderRepository
    {
		/// <summary>
		/// Shared column list for all reads.
		/// </summary>
		const string Select = @"SELECT ""Id"" 
					,""Name"" 
					,""Hash"",""OwnerId"",""ParentId"",""Type"",""ExternalId"",""UserEmailId"",""Status""
					,""UidValidity"",""UidNext""
					FROM public.""EmailFolders""";

		public EmailFolderRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{

		}

		public void UpdateStatus(long id,EmailFolderStatus status)
		{
			var sql = @"UPDATE public.""EmailFolders"" SET ""Status"" =:status
					WHERE ""Id""=:Id";

			using var conn = GetConnection();

			// The enum is cast so its integer value is stored.
			conn.Execute(sql, new { id, status = (int)status });
		}

		public void UpdateFetchInfo(EmailFolder folder)
		{
			var sql = @"UPDATE public.""EmailFolders"" SET ""UidValidity"" = :UidValidity, ""UidNext"" = :UidNext
				WHERE ""Id"" = :Id";

			using var conn = GetConnection();
			// The folder itself is the parameter object; Dapper takes UidValidity, UidNext and Id
			// from it.
			conn.Execute(sql, folder);
		}

		public EmailFolder Save(EmailFolder item)
		{
			using (var conn = GetConnection())
			{
				// With owner 7, name "Inbox" and no parent the MD5 input is "7_Inbox"; with parent
				// 3 it becomes "7_Inbox_3", so equal names under different parents differ.
				var hash = $"{item.OwnerId}_{item.Name}".ComputeMd5String();

				if (item.ParentId != null)
				{
					hash = $"{item.OwnerId}_{item.Name}_{item.ParentId}".ComputeMd5String();
				}

				// For a new folder the insert is skipped if the hash exists, and the trailing
				// select returns the Id of the matching row either way.
				var sql =
					@" INSERT INTO public.""EmailFolders""
					(""Name"" 
					,""Hash"",""OwnerId"",""ParentId"",""Type"",""ExternalId"",""UserEmailId"",""UidValidity"",""UidNext"",""Status"")
					SELECT :Name,:hash,:OwnerId, :ParentId, :Type, :ExternalId,:UserEmailId,:UidValidity,:UidNext,:Status
					WHERE NOT EXISTS(SELECT ""Id"" FROM public.""EmailFolders"" AS c
                    WHERE c.""Hash""=:hash);
					SELECT ""Id"" FROM public.""EmailFolders"" AS c
                    WHERE c.""Hash""=:hash";

				// A positive Id switches to an update that also rewrites the hash; Type, OwnerId
				// and UserEmailId stay as stored, and SELECT :Id returns the same Id.
				if (item.Id > 0)
				{
					sql = @"UPDATE public.""EmailFolders"" SET ""Status""=:Status,""UidValidity""=:UidValidity,""UidNext""=:UidNext
					,""ParentId"" =:ParentId,""Hash""=:hash,""Name""=:name,""ExternalId""=:ExternalId
                    WHERE ""Id""=:Id; SELECT :Id;";
				}

				item.Id = conn.ExecuteScalar<long>(sql,
					new { hash, item.Name, item.Id, item.Description, item.OwnerId, item.ParentId,
						item.Type, item.ExternalId, item.Order,item.UserEmailId
						,item.UidValidity,item.UidNext,item.Status });
			}
			return item;
		}

		public EmailFolder GetByExternalId(string id)
		{
			var sql = Select + @" WHERE ""ExternalId""=:id LIMIT 1";

			using var conn = GetConnection();

			return conn.QueryFirstOrDefault<EmailFolder>(sql, new { id });
		}

		public EmailFolder Get(long id)
		{
			var sql = Select + @" WHERE ""Id""=:id LIMIT 1";

			using var conn = GetConnection();

			return conn.QueryFirstOrDefault<EmailFolder>(sql, new { id });
		}

		/// <summary>
		/// Name and owner always filter; a null parentId adds no parent condition rather than
		/// matching top-level folders only.
		/// </summary>
		public EmailFolder GetExists(string name, long? parentId,long userId)
		{
			var w = new List<string>
			{
				@"""Name""=:name"
			};
			if (parentId != null) w.Add(@"""ParentId""=:parentId");
			
			w.Add(@"""OwnerId""=:userId");

			var sql = Select + " " + SqlHelper.GetWhere(w," AND ") + " LIMIT 1";
			using var conn = GetConnection();

			return conn.QueryFirstOrDefault<EmailFolder>(sql, new { parentId, name, userId });
		}

		/// <summary>
		/// One batch removes attachments first, then messages, then the folder, so dependent rows
		/// go before the rows they reference; child folders are not removed.
		/// </summary>
		public void Delete(long id)
		{
			using (var conn = GetConnection())
			{
				conn.Execute(@"DELETE FROM public.""EmailAttachments"" WHERE ""MessageId"" IN (SELECT ""Id"" FROM public.""EmailMessages"" WHERE ""FolderId""=:id);
DELETE FROM public.""EmailMessages"" WHERE ""FolderId""=:id;
DELETE FROM public.""EmailFolders"" WHERE ""Id""=:id;
", new { id });
			}
		}

		public EmailFolder Get(long id,long userId)
		{
			var sql = Select + @" WHERE ""Id""=:id AND ""OwnerId""=:userId LIMIT 1";

			using var conn = GetConnection();

			return conn.QueryFirstOrDefault<EmailFolder>(sql, new { id,userId });
		}

		public List<EmailFolder> GetByUserId(long userId)
		{
			var sql = Select + @" WHERE ""OwnerId""=:userId ";

			using var conn = GetConnection();

			return conn.Query<EmailFolder>(sql, new {  userId }).ToList();
		}

		/// <summary>
		/// Direct children only, one level below the given folder.
		/// </summary>
		public List<EmailFolder> GetChildren(long id)
		{
			var sql = Select + @" WHERE ""ParentId""=:id ";

			using var conn = GetConnection();

			return conn.Query<EmailFolder>(sql, new { id }).ToList();
		}

		/// <summary>
		/// The session context is passed on to GetConnection.
		/// </summary>
		public List<EmailFolder> GetByEmailId(long userEmailId, ISessionContext sessionContext = null)
		{
			var sql = Select + @" WHERE ""UserEmailId""=:userEmailId ";

			using var conn = GetConnection(sessionContext);

			return conn.Query<EmailFolder>(sql, new { userEmailId }).ToList();
		}
	}
}
