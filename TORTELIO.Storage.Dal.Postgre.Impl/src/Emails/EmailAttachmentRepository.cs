/*
 * Persists email attachment rows in the PostgreSQL "EmailAttachments" table. Create and Update
 * take the connection from a session context and link attachments to their message's owner and id
 * before passing them to the private Insert, which writes one row at a time and stores each
 * generated Id back on its item. A missing hash is filled from the message id and file name before
 * writing. The other methods read by message or delete by ids or file id on their own connections.
 * A second private path stages rows in a temporary table via binary COPY and then inserts or
 * updates them.
 */
#region Usings

using Npgsql;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Dal;
using System.Collections.Generic;
using static Dapper.SqlMapper;
using Dapper;
using TORTELIO.Storage.Server.Dal.Emails;
using System.Linq;
using TORTELIO.Storage.Server.Common;

#endregion

namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
    public sealed class EmailAttachmentRepository : RepositoryBase, IEmailAttachmentRepository
    {
        /// <summary>
        /// Shared column list for reads; Dapper maps the columns onto EmailMessageAttachment by
        /// name.
        /// </summary>
        const string SelectAttachments = @"SELECT
                ""Id"",
                ""Hash"",
                ""FileId"",
                ""MessageId"",
                ""OwnerId"",
                ""FileName"",
                ""MimeType"",
                ""ContentType"",
                ""Timestamp"",
                ""Size"",
                ""Cid"",
                ""IsBodyPart""
                FROM public.""EmailAttachments"" ";

        public EmailAttachmentRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Does nothing when the message has no attachment list; otherwise every attachment is
        /// inserted, whatever its current Id.
        /// </summary>
        public void Create(EmailMessage message, ISessionContext sessionContext)
        {
            if (message.Attachments == null) return;

            foreach(var a in message.Attachments)
            {
                a.OwnerId = message.OwnerId;
                a.MessageId = message.Id;
            }

            using var conn = GetConnection(sessionContext);
            // Insert needs the raw NpgsqlConnection, so it is unwrapped from the session-bound
            // connection.
            Insert(message.Attachments, GetUnderlyingPgConnection(conn));
        }

        /// <summary>
        /// Only attachments with Id 0 are inserted; existing ones get the message's OwnerId set in
        /// memory but are not written.
        /// </summary>
        public void Update(EmailMessage message, ISessionContext sessionContext)
        {
            if (message.Attachments == null) return;

            using var conn = GetConnection(sessionContext);
            var list = new List<EmailMessageAttachment>();
            
            foreach (var a in message.Attachments)
            {
                a.OwnerId = message.OwnerId;
                if (a.Id == 0)
                {
                    // MessageId is set only on new attachments, so existing ones keep theirs.
                    a.MessageId = message.Id;
                    list.Add(a);
                }
            }

            if (list.Count > 0)
                Insert(list, GetUnderlyingPgConnection(conn));
        }

        public void Delete(List<long> ids, ISessionContext sessionContext)
        {
            using (var conn = GetConnection(sessionContext))
            {
                conn.Execute($"delete from public.\"EmailAttachments\" where \"Id\" in ({string.Join(',', ids)})");
            }
        }
        /// <summary>
        /// Returns every attachment of one message, an empty list when there are none.
        /// </summary>
        public List<EmailMessageAttachment> Get(long messageId)
        {
            var sql = SelectAttachments + @" WHERE ""MessageId""=:messageId";
            using (var conn = GetConnection())
            {
                return conn.Query<EmailMessageAttachment>(sql, new {messageId}).ToList();
            }
        }

        public void DeleteByFileId(long id)
        {
            // The id is a long, so the interpolated text is a plain number.
            var sql = $"DELETE  FROM public.\"EmailAttachments\" WHERE \"FileId\"={id}";
            using var conn = GetConnection();

            conn.Execute(sql);
        }

        private void Insert(List<EmailMessageAttachment> items, NpgsqlConnection conn)
        {
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item.Hash))
                {
                    // With MessageId 42 and FileName "a.pdf" the SHA-1 input is "42_a.pdf", so the
                    // same name in the same message always gets the same hash.
                    item.Hash = StringHelper.GetSha1Hash($"{item.MessageId}_{item.FileName}");
                }

                // RETURNING gives the new row's key, stored back on the item so callers can use
                // it.
                item.Id = conn.ExecuteScalar<int>(@"insert into public.""EmailAttachments"" (""Hash"",""MessageId"",""OwnerId"",
                    ""FileName"",""FileId"",""MimeType"",""ContentType"",""Size"",""Cid"",""IsBodyPart"")
                    values(:Hash,:MessageId,:OwnerId,:FileName,:FileId,:MimeType,:ContentType,:Size,:Cid,:IsBodyPart)
                    returning ""Id"";", item);
            }
        }

        private void BulkInsert(List<EmailMessageAttachment> items, NpgsqlConnection conn)
        {
            // Staging table whose column order must match the order of the Write calls below,
            // since binary COPY is positional.
            conn.Execute(@"
CREATE TEMPORARY TABLE tmp_insert_attachments
(
	""Hash"" character varying(64) NOT NULL,
	""MessageId"" BIGINT NOT NULL,
	""OwnerId"" BIGINT NOT NULL,
	""FileName"" character varying(500) NOT NULL,
	""FileId"" BIGINT NULL,
	""MimeType"" character varying(128) NOT NULL,
	""ContentType"" character varying(128) NOT NULL,
	""Size"" BIGINT NULL,
	""Cid"" character varying(512) NULL,
	""IsBodyPart"" boolean
);");

            var updateList = new List<EmailMessageAttachment>();

            // While the importer is open the connection cannot run other commands, which is why
            // the insert and update come after it is completed and closed.
            using var writer = conn.BeginBinaryImport("copy tmp_insert_attachments from STDIN (FORMAT BINARY)");

            foreach (var a in items)
            {
                // Rows with Id 0 go to COPY; rows that already have an Id are collected for the
                // update.
                if (a.Id == 0)
                {
                    writer.StartRow();

                    if (string.IsNullOrEmpty(a.Hash))
                    {
                        a.Hash = StringHelper.GetSha1Hash($"{a.MessageId}_{a.FileName}");
                    }

                    writer.Write(a.Hash);
                    writer.Write(a.MessageId);
                    writer.Write(a.OwnerId);
                    writer.Write(a.FileName);
                    // A missing FileId is written as NULL, matching the nullable column.
                    if (a.FileId.HasValue)
                    {
                        writer.Write(a.FileId.Value);
                    }
                    else
                    {
                        writer.WriteNull();
                    }
                    writer.Write(a.MimeType);
                    writer.Write(a.ContentType);
                    writer.Write(a.Size);
                    writer.Write(a.Cid);
                    writer.Write(a.IsBodyPart);

                }
                else
                {
                    updateList.Add(a);
                }
            }

            // Complete commits the copied rows; without it the COPY is cancelled on close and the
            // staging table stays empty.
            writer.Complete();
            writer.Close();


            // One set-based insert moves all staged rows; unlike Insert, the generated Ids are not
            // read back onto the items.
            conn.Execute(@"
insert into public.""EmailAttachments""(
	""Hash"",
	""MessageId"",
	""OwnerId"",
	""FileName"",
	""FileId"",
	""MimeType"",
	""ContentType"",
	""Size"",
	""Cid"",
	""IsBodyPart""
)
select
	a.""Hash"",
	a.""MessageId"",
	a.""OwnerId"",
	a.""FileName"",
	a.""FileId"",
	a.""MimeType"",
	a.""ContentType"",
	a.""Size"",
	a.""Cid"",
	a.""IsBodyPart""
from tmp_insert_attachments a;");

            if (updateList.Count > 0)
            {
                // Dapper runs this statement once per item in the list; Cid and IsBodyPart are
                // left unchanged.
                conn.Execute(@"
update public.""EmailAttachments"" set
	""FileId"" = :FileId,
	""MessageId"" = :MessageId,
	""OwnerId"" = :OwnerId,
	""FileName"" = :FileName,
	""MimeType"" = :MimeType,
	""ContentType"" = :ContentType,
	""Hash"" = :Hash,
	""Size"" = :Size
where ""Id"" = :Id", updateList);
            }

        }
    }
}
