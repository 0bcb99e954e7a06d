/*
 * Stores email messages and their attachments in PostgreSQL through Dapper and Npgsql, and reads
 * them back as contract entities. The bulk save splits messages by Id into inserts and updates
 * inside one transaction. New rows are streamed by binary COPY into a temporary table, then merged
 * into the messages table by an upsert that returns the generated ids. Those ids are stamped onto
 * each message's attachments, which then take the same temp-table path. Reads share the Select
 * text, which joins invite and attendance data, and the filtered queries, counts and id lists
 * share one condition builder that fills a DynamicParameters bag alongside the WHERE fragments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Npgsql;
using TORTELIO.Storage.Dal.Postgre.Impl.Helpers;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Entities;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
	/// <summary>
	/// Repository over the EmailMessages, EmailAttachments and RevokeEmailMessages tables. Apart
	/// from the bulk Save, which runs several steps on one connection and transaction, each public
	/// method opens and disposes its own connection.
	/// </summary>
	public sealed class EmailMessageRepository : RepositoryBase, IEmailMessageRepository
	{
		/// <summary>
		/// Equals the varchar(4000) size of the Subject column in the insert temp table;
		/// InsertMessages cuts longer subjects before streaming them.
		/// </summary>
		private const int MAX_SUBJECT_LENGTH = 4000;
		private readonly IEmailAddressBookRepository _addressBookRepository;
		/// <summary>
		/// Ends with a space so that callers can append a WHERE clause directly; the list overload
		/// of GetEmailMessageAttachments appends "WHERE" with no leading space and depends on it.
		/// </summary>
		private const string SelectAttachments =
			"SELECT \"Id\",\"Hash\",\"FileId\",\"MessageId\",\"OwnerId\",\"FileName\",\"MimeType\",\"ContentType\"," +
			"\"Timestamp\",\"Size\",\"Cid\",\"IsBodyPart\" FROM public.\"EmailAttachments\" ";

		/// <summary>
		/// Has no WHERE clause, so every caller appends one. The two LEFT JOINs keep messages that
		/// have no invite; for those, Method, InviteStatus and AttendingType come back null. The
		/// attendance row is matched on the invite's event and on the message owner as the contact.
		/// The text contains no braces, so string.Format(Select, "") returns it unchanged.
		/// </summary>
		private const string Select =
			"SELECT em.\"HasThreadAttachments\",em.\"MessageId\",em.\"IsDeleted\",em.\"Id\",em.\"Subject\"," +
			"em.\"From\",em.\"To\",em.\"Cc\",em.\"Bcc\",em.\"Body\",em.\"HtmlBody\",em.\"FolderId\",em.\"OwnerId\"," +
			"em.\"Uid\",em.\"WasSent\",em.\"WasRead\", em.\"Date\",em.\"HasAttachments\", em.\"Important\",em.\"Size\", " +
			"em.\"ParentId\", em.\"HasChildren\",em.\"Labels\",em.\"ThreadId\",em.\"Timestamp\"," +
			" ei.\"Method\" as \"Method\", ei.\"State\" as InviteStatus, at.\"Type\" as \"AttendingType\" " +
			"FROM public.\"EmailMessages\" AS em " +
			"LEFT JOIN public.\"EventEmailInvite\" AS ei ON ei.\"MessageId\" = em.\"Id\" " +
			"LEFT JOIN public.\"EventAttending\" AS at ON at.\"EventId\" = ei.\"EventDetailId\" AND at.\"ContactId\" = em.\"OwnerId\"";

		/// <summary>
		/// The connection provider and the connection key constant go to the base class, and
		/// GetConnection relies on them.
		/// </summary>
		public EmailMessageRepository(IConnectionProvider connectionProvider, IEmailAddressBookRepository addressBookRepository)
			: base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
			_addressBookRepository = addressBookRepository;
		}

		/// <summary>
		/// The three statements run as one batch sharing the :id parameter. Attachment and invite
		/// rows that point at the message are removed before the message row itself.
		/// </summary>
		public void Delete(long id)
		{
			using (var c = GetConnection())
			{
				c.Execute("DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" = :id;" +
						  "DELETE FROM public.\"EventEmailInvite\" WHERE \"MessageId\" = :id;" +
						  "DELETE FROM public.\"EmailMessages\" WHERE \"Id\" = :id;", new { id });
			}
		}

		/// <summary>
		/// Removes only the link row that matches both the message and the file; the Files row
		/// itself is left in place.
		/// </summary>
		public void DeleteAttachments(long messageId, long fileId)
		{
			var sql = "DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\"=:messageId AND \"FileId\"=:fileId";
			using (var c = GetConnection())
			{
				c.Execute(sql, new { fileId, messageId });
			}
		}

		/// <summary>
		/// An empty list returns early, because the SQL would otherwise contain "IN ()". The ids
		/// are numbers joined as text, so [5, 9] becomes "5,9".
		/// </summary>
		public void Delete(IList<long> ids)
		{
			if (!ids.Any())
			{
				return;
			}
			var inclause = string.Join(",", ids);
			// Files rows go first, because their subquery reads EmailAttachments; once those
			// attachment rows are deleted, the subquery would find nothing.
			var sql =
				"DELETE FROM public.\"Files\" WHERE \"Id\" IN (SELECT \"FileId\" FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN (" + inclause + "));" +
				"DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN (" + inclause + ");" +
				"DELETE FROM public.\"EmailMessages\" WHERE \"Id\" IN (" + inclause + ");";

			using (var c = GetConnection())
			{
				c.Execute(sql, ids);
			}
		}

		/// <summary>
		/// A null bound leaves that side of the Uid range open. For example, min 10 and max null
		/// matches every message in the folder with Uid at least 10, and both null matches the
		/// whole folder.
		/// </summary>
		public void Delete(long folderId, long? min, long? max)
		{
			using (var c = GetConnection())
			{
				var sqlConditional = new StringBuilder("SELECT \"FileId\" FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN (SELECT \"Id\" FROM public.\"EmailMessages\" WHERE \"FolderId\" = :folderId");
				if (min != null)
				{
					sqlConditional.Append(" AND \"Uid\" >= :min");
				}
				if (max != null)
				{
					sqlConditional.Append(" AND \"Uid\" <= :max");
				}
				sqlConditional.Append(");");
				c.Query<long>(sqlConditional.ToString(), new { folderId, min, max }).ToList();

				// Attachments are deleted before messages because their subquery selects message
				// ids by folder and Uid range. Deleting the messages first would leave that
				// subquery empty.
				var sqlClean = new StringBuilder("DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN (SELECT \"Id\" FROM public.\"EmailMessages\" WHERE \"FolderId\" = :folderId");
				if (min != null)
				{
					sqlClean.Append(" AND \"Uid\" >= :min");
				}
				if (max != null)
				{
					sqlClean.Append(" AND \"Uid\" <= :max");
				}
				sqlClean.Append(");");
				sqlClean.Append("DELETE FROM public.\"EmailMessages\" WHERE \"FolderId\" = :folderId");
				if (min != null)
				{
					sqlClean.Append(" AND \"Uid\" >= :min");
				}
				if (max != null)
				{
					sqlClean.Append(" AND \"Uid\" <= :max");
				}
				sqlClean.Append(";");
				c.Execute(sqlClean.ToString(), new { folderId, max, min });
			}
		}

		/// <summary>
		/// Returns without a query when there are no ids. The OwnerId condition limits the update
		/// to that owner's rows, even if an id belongs to someone else.
		/// </summary>
		public void MarkAsRead(long ownerId, long[] ids, bool wasRead)
		{
			if (!ids.FastAny())
			{
				return;
			}
			var sql =
				"UPDATE public.\"EmailMessages\" SET \"WasRead\"=:WasRead where \"OwnerId\"=:ownerId AND \"Id\" IN (" +
				string.Join(",", ids) + ")";
			using (var c = GetConnection())
			{
				c.Execute(sql, new { ownerId, wasRead }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Sets the read flag on every message of the owner in the folder, whatever its current
		/// value.
		/// </summary>
		public void MarkFolderAsRead(long ownerId, long folderId, bool wasRead)
		{
			using (var c = GetConnection())
			{
				c.Execute(
					"UPDATE public.\"EmailMessages\" SET \"WasRead\"=:WasRead where \"OwnerId\"=:ownerId AND \"FolderId\" =:folderId",
					new {folderId, ownerId, wasRead}, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// A positive Id means the row already exists and is updated; Id 0 or below is inserted.
		/// Only the attachments of inserted messages are collected into the attachments list and
		/// saved here.
		/// </summary>
		public void Save(List<Server.Contracts.Entities.Email.EmailMessage> messages)
		{
			var attachments = new List<Server.Contracts.Entities.Email.EmailMessageAttachment>();

			var insert = new List<Server.Contracts.Entities.Email.EmailMessage>(messages.Count);
			var update = new List<Server.Contracts.Entities.Email.EmailMessage>(messages.Count / 2);

			foreach (var m in messages)
			{
				if (m.Id > 0)
				{
					update.Add(m);
				}
				else
				{
					insert.Add(m);
				}
			}
			using (var conn = GetConnection())
			{
				// All three steps share one transaction. Any exception rolls back the inserts,
				// updates and attachments together, and is then rethrown.
				using (var tr = conn.BeginTransaction())
				{
					try
					{
						if (insert.Count > 0)
						{
							// Inserts run before SaveAttachments because InsertMessages is what
							// sets the new MessageId and OwnerId on each attachment. The
							// underlying Npgsql connection is needed for the binary import.
							InsertMessages(insert, attachments, GetUnderlyingPgConnection(conn));
						}

						if (update.Count > 0)
						{
							UpdateMessages(update, GetUnderlyingPgConnection(conn));
						}

						if (attachments.Count > 0)
						{
							// skipStored is true here, so attachments whose hash already exists in
							// the table are not inserted again.
							SaveAttachments(attachments, GetUnderlyingPgConnection(conn), true);
						}
						tr.Commit();
					}
					catch (Exception)
					{
						tr.Rollback();
						throw;
					}
				}
			}
		}

		/// <summary>
		/// PostgreSQL keeps a temporary table until its session ends, so this CREATE succeeds only
		/// once per database session. The column order of the table must match the order of the
		/// Write calls below exactly, because binary COPY is positional.
		/// </summary>
		private void InsertMessages(List<Server.Contracts.Entities.Email.EmailMessage> messages,
			List<Server.Contracts.Entities.Email.EmailMessageAttachment> attachments, NpgsqlConnection conn)
		{
			conn.Execute(@"CREATE TEMPORARY TABLE ""tmp_insert_email_messages"" (
	""Id"" bigint,
	""Subject"" character varying(4000) NULL,
	""From"" character varying(1024) NULL,
	""To"" text NULL,
	""Cc"" text NULL,
	""Bcc"" text NULL,
	""Body"" text NULL,
	""HtmlBody"" text NULL,
	""FolderId"" BIGINT NOT NULL,
	""Labels"" character varying(1024) NULL,
	""Uid"" BIGINT NOT NULL,
	""WasRead"" boolean DEFAULT false,
	""WasSent"" boolean DEFAULT false,
	""WasReplied"" boolean DEFAULT false,
	""HasAttachments"" boolean DEFAULT false,
	""HasThreadAttachments"" boolean DEFAULT false,
	""IsDeleted"" boolean DEFAULT false,
	""OwnerId"" BIGINT NOT NULL,
	""ParentId"" BIGINT NULL,
	""HasChildren"" boolean DEFAULT false,
	""Size"" BIGINT NOT NULL,
	""Date"" timestamp NULL,
	""Important"" boolean DEFAULT false,
	""MessageId"" character varying(256) NULL);");
			// Each row must write exactly 24 values in the column order of the temp table. Npgsql
			// maps the CLR type of each value to the binary column type.
			using (var importer =
				conn.BeginBinaryImport("copy tmp_insert_email_messages from STDIN (FORMAT BINARY)"))
			{
				foreach (var item in messages)
				{
					importer.StartRow();
					importer.Write(item.Id);

					if (item.Subject != null)
					{
						// Subject is cleaned and cut on the caller's own object, so the caller
						// sees the changed text. A 4500-character subject becomes its first 3999
						// characters.
						item.Subject = EscapeString(item.Subject);
						if (item.Subject.Length > MAX_SUBJECT_LENGTH)
						{
							item.Subject = item.Subject.Substring(0, MAX_SUBJECT_LENGTH - 1);
						}
						importer.Write(item.Subject);
					}
					else
					{
						// A null subject is stored as NULL. From, Body and HtmlBody instead pass
						// through EscapeString, which turns null into an empty string.
						importer.WriteNull();
					}
					importer.Write(EscapeString(item.From?.ToString()));
					
					importer.WriteEnumerable(';', item.To);
					importer.WriteEnumerable(';', item.Cc);
					importer.WriteEnumerable(';', item.Bcc);

					importer.Write(EscapeString(item.Body));
					importer.Write(EscapeString(item.HtmlBody));
					importer.Write(item.FolderId);
					importer.WriteEnumerable(';', item.Labels);
					importer.Write(item.Uid);
					importer.Write(item.WasRead);
					importer.Write(item.WasSent);
					importer.Write(item.WasReplied);
					importer.Write(item.HasAttachments);
					// A null HasThreadAttachments is written as false, because a COPY row must
					// carry a value for the column.
					importer.Write(item.HasThreadAttachments ?? false);
					importer.Write(item.IsDeleted);
					importer.Write(item.OwnerId);
					// ParentId and Date are written as NULL when they have no value, matching
					// their nullable columns.
					if (item.ParentId != null)
					{
						importer.Write(item.ParentId.Value);
					}
					else
					{
						importer.WriteNull();
					}
					importer.Write(item.HasChildren);
					importer.Write(item.Size);
					if (item.Date != null)
					{
						importer.Write(item.Date.Value);
					}
					else
					{
						importer.WriteNull();
					}
					importer.Write(item.Important);
					importer.Write(item.MessageId);
				}
				// Complete finishes the COPY; in Npgsql, disposing the importer without it cancels
				// the import and no rows reach the temp table.
				importer.Complete();
				importer.Close();
			}

			// The temp Id column is not copied, so new rows get their Id from the table. On a
			// conflict with UIDX_EmailMessages, only WasRead is overwritten. RETURNING yields the
			// updated existing row as well, so the results cover both new and already stored
			// messages.
			var insertedRows = conn.Query<InsertedMessageMap>(@"with ins as(
	insert into public.""EmailMessages"" (
		""Subject"",
		""From"",
		""To"",
		""Cc"",
		""Bcc"",
		""Body"",
		""HtmlBody"",
		""FolderId"",
		""Labels"",
		""Uid"",
		""WasRead"",
		""WasSent"",
		""WasReplied"",
		""HasAttachments"",
		""HasThreadAttachments"",
		""IsDeleted"",
		""OwnerId"",
		""ParentId"",
		""HasChildren"",
		""Size"",
		""Date"",
		""Important"",
		""MessageId"")
	select
		""Subject"",
		""From"",
		""To"",
		""Cc"",
		""Bcc"",
		""Body"",
		""HtmlBody"",
		""FolderId"",
		""Labels"",
		""Uid"",
		""WasRead"",
		""WasSent"",
		""WasReplied"",
		""HasAttachments"",
		""HasThreadAttachments"",
		""IsDeleted"",
		""OwnerId"",
		""ParentId"",
		""HasChildren"",
		""Size"",
		""Date"",
		""Important"",
		""MessageId""
	from tmp_insert_email_messages
	on conflict on constraint ""UIDX_EmailMessages"" do update set ""WasRead"" = EXCLUDED.""WasRead""
	returning ""Id"", ""FolderId"", ""Uid""
)
select ""Id"", ""FolderId"", ""Uid"" from ins;");
			// Returned rows are matched back by FolderId and Uid, the only keys they share with
			// the input. A message in folder 3 with Uid 120 receives the Id returned for the pair
			// (3, 120). If the batch holds duplicates, only the first matching message gets the
			// Id.
			foreach (var inserted in insertedRows)
			{
				var msg = messages.FirstOrDefault(x => x.FolderId == inserted.FolderId && x.Uid == inserted.Uid);
				if (msg != null)
				{
					msg.Id = inserted.Id;
					// Each attachment gets the message's owner and new Id before being queued,
					// because SaveAttachments writes them as NOT NULL columns.
					if (msg.Attachments != null)
					{
						foreach (var email_msgatt in msg.Attachments)
						{
							email_msgatt.OwnerId = msg.OwnerId;
							email_msgatt.MessageId = msg.Id;
							attachments.Add(email_msgatt);
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs one UPDATE per message. Subject, bodies, recipients, size, date and IsDeleted are
		/// left untouched. Labels are joined with ',' here but with ';' in Create; the label filter
		/// in GetCondition splits on either character.
		/// </summary>
		private void UpdateMessages(List<Server.Contracts.Entities.Email.EmailMessage> messages, NpgsqlConnection conn)
		{
			foreach (var item in messages)
			{
				var labels = item.Labels != null ? string.Join(',', item.Labels) : string.Empty;
				conn.Execute("UPDATE public.\"EmailMessages\"  SET \"MessageId\"=:MessageId," +
							 "\"Labels\"=:labels, \"HasChildren\"=:HasChildren,\"WasSent\"=:WasSent," +
							 "\"HasThreadAttachments\"=:HasThreadAttachments,\"WasRead\"=:WasRead,\"FolderId\"=:FolderId," +
							 " \"Important\"=:Important," +
							 "\"Uid\"=:Uid,\"WasReplied\"=:WasReplied," +
							 "\"ParentId\"=:ParentId where \"Id\"=:id;",
					new
					{
						item.MessageId,
						labels,
						item.HasChildren,
						item.WasSent,
						item.HasThreadAttachments,
						item.WasRead,
						item.FolderId,
						item.Important,
						item.Uid,
						item.WasReplied,
						item.ParentId,
						id = item.Id
					});
			}
		}

		/// <summary>
		/// Null recipient and label lists become empty strings. RETURNING gives the generated key,
		/// which is written back to item.Id. The connection comes from the session context
		/// overload.
		/// </summary>
		public void Create(Server.Contracts.Entities.Email.EmailMessage item, ISessionContext sessionContext)
		{
			var cc = string.Join(";", item.Cc ?? new List<string>());
			var bcc = string.Join(";", item.Bcc ?? new List<string>());
			var to = string.Join(";", item.To ?? new List<string>());
			var htmlBody = EscapeString(item.HtmlBody);
			var labelIds = string.Join(";", item.Labels ?? new List<long>());
			var arguments = new
			{
				MessageId = item.MessageId,
				Body = EscapeString(item.Body),
				item.FolderId,
				HtmlBody = htmlBody,
				item.OwnerId,
				Subject = EscapeString(item.Subject),
				item.ParentId,
				item.Uid,
				item.WasRead,
				item.WasSent,
				Bcc = bcc,
				Cc = cc,
				To = to,
				item.Size,
				From = EscapeString(item.From?.ToString()),
				item.Date,
				item.HasAttachments,
				item.HasThreadAttachments,
				item.Important,
				item.WasReplied,
				item.HasChildren,
				item.IsDeleted,
				Labels = labelIds
			};
			using (var conn = GetConnection(sessionContext))
			{
				item.Id = conn.ExecuteScalar<long>("insert into public.\"EmailMessages\" " +
												   "(\"Subject\",\"From\",\"To\",\"Cc\",\"Bcc\",\"Body\"," +
												   "\"HtmlBody\",\"FolderId\",\"Labels\",\"Uid\",\"WasRead\",\"WasSent\",\"WasReplied\",\"HasAttachments\"," +
												   "\"HasThreadAttachments\",\"IsDeleted\",\"OwnerId\",\"ParentId\",\"HasChildren\",\"Size\",\"Date\"," +
												   "\"Important\",\"MessageId\")" +
												   "VALUES(:Subject,:From,:To,:Cc,:Bcc,:Body,:HtmlBody,:FolderId,:Labels,:Uid,:WasRead,:WasSent,:WasReplied,:HasAttachments," +
												   ":HasThreadAttachments,:IsDeleted,:OwnerId,:ParentId,:HasChildren,:Size,:Date,:Important,:MessageId) RETURNING \"Id\"", arguments);
			}
		}

		/// <summary>
		/// Null or empty input returns an empty string. Otherwise every NUL character is removed,
		/// since PostgreSQL text values cannot contain it; "a\0b" becomes "ab".
		/// </summary>
		private static string EscapeString(string itemHtmlBody)
		{
			return string.IsNullOrEmpty(itemHtmlBody) ? string.Empty : itemHtmlBody.Replace("\0", "");
		}

		private static string GetBool(bool itemHasChildren)
		{
			return itemHasChildren ? Boolean.TrueString : Boolean.FalseString;
		}

		/// <summary>
		/// Opens one connection per attachment. A missing hash is derived as the SHA-1 of
		/// "messageId_fileName"; message 42 with file "a.pdf" hashes "42_a.pdf".
		/// </summary>
		public void Save(List<Server.Contracts.Entities.Email.EmailMessageAttachment> items)
		{
			foreach (var item in items)
			{
				using (var conn = GetConnection())
				{
					if (string.IsNullOrEmpty(item.Hash))
					{
						item.Hash = StringHelper.GetSha1Hash($"{item.MessageId}_{item.FileName}");
					}

					var arguments = new
					{
						item.Cid,
						item.FileId,
						item.Hash,
						item.MessageId,
						id = item.Id,
						item.FileName,
						item.OwnerId,
						item.MimeType,
						item.Size
					};
					// An existing attachment is updated by Id. Cid is not part of this SET list,
					// so it keeps its stored value.
					if (item.Id > 0)
					{
						conn.ExecuteScalar(" UPDATE public.\"EmailAttachments\" " +
											"SET \"FileId\"=:FileId,\"MessageId\"=:MessageId,\"OwnerId\"=:OwnerId,\"FileName\"=:FileName," +
											"\"MimeType\"=:MimeType,\"Hash\"=:Hash,\"Size\"=:Size " +
											"WHERE \"Id\"=:id ", arguments,
							commandType: CommandType.Text);
					}
					else
					{
						// The insert is skipped when a row with the same hash exists, and the
						// trailing SELECT then returns that row's Id. So item.Id may end up
						// pointing at an attachment stored earlier under the same hash.
						item.Id = conn.ExecuteScalar<long>(" INSERT INTO public.\"EmailAttachments\"  (\"Cid\",\"FileId\",\"MessageId\",\"OwnerId\",\"FileName\",\"MimeType\",\"Hash\",\"Size\") " +
															"SELECT :Cid,:FileId,:MessageId,:OwnerId,:FileName,:MimeType,:Hash,:Size " +
															"WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"EmailAttachments\" AS c  WHERE c.\"Hash\"=:Hash); " +
															" SELECT \"Id\" FROM public.\"EmailAttachments\" AS c  " +
															"WHERE c.\"Hash\"=:Hash",
							arguments,
							commandType: CommandType.Text);
					}
				}
			}
		}

		/// <summary>
		/// Rewrites every column of the message, selected by Id. Each attachment is stamped with
		/// the message's Id and owner before being saved. None of this runs inside a transaction.
		/// </summary>
		public void UpdateFull(Server.Contracts.Entities.Email.EmailMessage item)
		{
			var labels = item.Labels != null ? string.Join(',', item.Labels) : string.Empty;
			var cc = string.Join(";", item.Cc ?? new List<string>());
			var bcc = string.Join(";", item.Bcc ?? new List<string>());
			var to = string.Join(";", item.To ?? new List<string>());
			EscapeString(item.HtmlBody);
			var arguments = new
			{
				subject = EscapeString(item.Subject),
				from = EscapeString(item.From?.ToString()),
				to,
				cc,
				bcc,
				body = EscapeString(item.Body),
				htmlBody = EscapeString(item.HtmlBody),
				item.HasAttachments,
				item.IsDeleted,
				item.Size,
				item.Date,
				item.MessageId,
				item.HasChildren,
				item.WasSent,
				item.HasThreadAttachments,
				item.WasRead,
				item.FolderId,
				item.Id,
				item.OwnerId,
				item.ParentId,
				item.Uid,
				item.Important,
				item.WasReplied,
				labels
			};
			var attachments = new List<Server.Contracts.Entities.Email.EmailMessageAttachment>();
			foreach(var att in item.Attachments ?? new List<Server.Contracts.Entities.Email.EmailMessageAttachment>())
			{
				att.MessageId = item.Id;
				att.OwnerId = item.OwnerId;
				attachments.Add(att);
			}
			using (var conn = GetConnection())
			{
				conn.Execute("UPDATE public.\"EmailMessages\" " +
							 "SET \"Subject\"=:Subject, \"From\"=:From, \"To\"=:To, \"Cc\"=:Cc,\"Bcc\"=:Bcc, \"Body\"=:Body, \"HtmlBody\"=:HtmlBody, \"HasAttachments\"=:HasAttachments,\"IsDeleted\"=:IsDeleted," +
							 "\"Size\"=:Size,\"Date\"=:Date,\"MessageId\"=:MessageId,\"Labels\"=:labels, \"HasChildren\"=:HasChildren,\"WasSent\"=:WasSent," +
							 "\"HasThreadAttachments\"=:HasThreadAttachments,\"WasRead\"=:WasRead,\"FolderId\"=:FolderId, \"Important\"=:Important," +
							 "\"Uid\"=:Uid,\"WasReplied\"=:WasReplied," +
							 "\"ParentId\"=:ParentId where \"Id\"=:id;", arguments);
				// SaveAttachments is called without skipStored, so new attachments are inserted
				// even when their hash is already stored.
				if (item.Attachments.FastAny())
				{
					SaveAttachments(attachments, GetUnderlyingPgConnection(conn));
				}
			}
		}

		/// <summary>
		/// A draft without a Uid gets the negated Id; Id 57 gives Uid -57. This keeps draft uids
		/// apart from positive server uids, and GetExternalIds drops rows with Uid at or below
		/// zero. IsDeleted, WasSent, WasRead and MessageId are not in the SET list, so those
		/// columns keep their stored values.
		/// </summary>
		public void UpdateDraft(Server.Contracts.Entities.Email.EmailMessage item, ISessionContext sessionContext)
		{
			if (item.Uid == 0)
			{
				item.Uid = -item.Id;
			}
			var labels = item.Labels != null ? string.Join(',', item.Labels) : string.Empty;
			var cc = string.Join(";", item.Cc ?? new List<string>());
			var bcc = string.Join(";", item.Bcc ?? new List<string>());
			var to = string.Join(";", item.To ?? new List<string>());
			EscapeString(item.HtmlBody);
			var arguments = new
			{
				subject = EscapeString(item.Subject),
				from = EscapeString(item.From?.ToString()),
				to,
				cc,
				bcc,
				body = EscapeString(item.Body),
				htmlBody = EscapeString(item.HtmlBody),
				item.HasAttachments,
				item.IsDeleted,
				item.Size,
				item.Date,
				item.MessageId,
				item.HasChildren,
				item.WasSent,
				item.HasThreadAttachments,
				item.WasRead,
				item.FolderId,
				item.Id,
				item.ParentId,
				item.Uid,
				item.Important,
				item.WasReplied,
				labels
			};
			using (var conn = GetConnection(sessionContext))
			{
				conn.Execute("UPDATE public.\"EmailMessages\" " +
							 "SET \"Subject\"=:Subject, \"From\"=:From, \"To\"=:To, \"Cc\"=:Cc,\"Bcc\"=:Bcc, \"Body\"=:Body, \"HtmlBody\"=:HtmlBody, \"HasAttachments\"=:HasAttachments,\"Size\"=:Size,\"Date\"=:Date," +
							 "\"Labels\"=:labels, \"HasChildren\"=:HasChildren,\"HasThreadAttachments\"=:HasThreadAttachments,\"Important\"=:Important," +
							 "\"Uid\"=:Uid,\"WasReplied\"=:WasReplied,\"ParentId\"=:ParentId,\"FolderId\"=:FolderId where \"Id\"=:id;", arguments);
			}
		}

		/// <summary>
		/// An empty list returns an empty result without a query. Rows are read as EmailMessageData
		/// and converted by MapTo.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> Get(List<long> ids)
		{
			if (!ids.Any())
			{
				return new List<Server.Contracts.Entities.Email.EmailMessage>(0);
			}
			var sql = Select + " WHERE em.\"Id\" IN (" + string.Join(",", ids) + ")";
			using (var c = GetConnection())
			{
				return
					c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql, commandType: CommandType.Text).Select(x => x.MapTo())
						.ToList();

			}
		}

		/// <summary>
		/// Keyset paging: a null startId starts from the lowest Id, otherwise only Ids above it are
		/// returned. With startId 100 and size 50, the call returns the next 50 rows after Id 100;
		/// the caller then passes the last Id it received.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> GetAll(long? startId, int size)
		{
			var sql = $"{Select} WHERE (:startId IS NULL OR em.\"Id\" >:startId) ORDER BY em.\"Id\" ASC LIMIT {size}";
			using (var c = GetConnection())
			{
				return
					c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql,new {startId}).Select(x => x.MapTo())
						.ToList();

			}
		}

		/// <summary>
		/// Returns the subset of the given message ids that appear in RevokeEmailMessages. An empty
		/// input returns an empty list without a query.
		/// </summary>
		public List<string> IsRevoked(List<string> messageIds)
		{
			if (messageIds.Count == 0)
			{
				return new List<string>();
			}
			var parameters = new DynamicParameters();
			var cdt = new List<string>();
			FillParameters(messageIds, parameters, cdt);
			var sql = "SELECT \"MessageId\" FROM public.\"RevokeEmailMessages\" " + SqlHelper.GetWhere(cdt, " AND ");
			using (var c = GetConnection())
			{
				return c.Query<string>(sql, parameters).ToList();
			}
		}

		/// <summary>
		/// A repeated revoke is ignored by the primary key conflict clause. Every other stored copy
		/// with the same MessageId is flagged deleted; the row with the given id is kept.
		/// </summary>
		public void RevokeMessage(string messageId, long id)
		{
			using (var c = GetConnection())
			{
				c.Execute(
					"INSERT INTO  public.\"RevokeEmailMessages\"(\"MessageId\") VALUES(:messageId) ON CONFLICT ON CONSTRAINT \"RevokeEmailMessages_pkey\" DO NOTHING;" +
					"UPDATE public.\"EmailMessages\" SET \"IsDeleted\"=True WHERE \"MessageId\"=:messageId AND \"Id\"<>:id;", new { messageId, id });
			}
		}

		/// <summary>
		/// Returns null when no attachment has that Id.
		/// </summary>
		public Server.Contracts.Entities.Email.EmailMessageAttachment GetEmailMessageAttachment(long id)
		{
			using (var conn = GetConnection())
			{
				return conn.QueryFirstOrDefault<Server.Contracts.Entities.Email.EmailMessageAttachment>(SelectAttachments + " WHERE \"Id\"=:id LIMIT 1", new { id });
			}
		}

		/// <summary>
		/// An empty list returns early, because the SQL would otherwise contain "IN ()".
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessageAttachment> GetEmailMessageAttachments(List<long> messageIds)
		{
			if (!messageIds.Any())
			{
				return new List<Server.Contracts.Entities.Email.EmailMessageAttachment>(0);
			}
			
			using(var conn = GetConnection())
			{	
				return conn.Query<Server.Contracts.Entities.Email.EmailMessageAttachment>(SelectAttachments + "WHERE \"MessageId\" IN (" + string.Join(",", messageIds) + ")", commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// An empty list returns early, because the SQL would otherwise contain "IN ()".
		/// </summary>
		public void DeleteAttachments(List<long> messageIds)
		{
			if(!messageIds.Any())
			{
				return;
			}
			
			using (var c = GetConnection())
			{
				c.Execute("DELETE FROM public.\"EmailAttachments\" WHERE \"MessageId\" IN (" + string.Join(",", messageIds) + ")");
			}	
		}

		/// <summary>
		/// The ids are server uids, matched within one folder; the folder id and uids are numbers
		/// written into the SQL text.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> GetByExternalId(long folderId, List<long> ids)
		{
			if (!ids.FastAny())
			{
				return new List<Server.Contracts.Entities.Email.EmailMessage>(0);
			}
			var sql = $"{Select} WHERE em.\"FolderId\"={folderId} AND em.\"Uid\" IN ({string.Join(",", ids.Select(x => $"{x}"))}) ";
			using (var c = GetConnection())
			{
				return c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql, commandType: CommandType.Text).Select(x => x.MapTo()).ToList();
			}
		}

		/// <summary>
		/// Returns the owner's messages in the thread, oldest first by Date.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> GetThread(long ownerId, string threadId)
		{
			var selectSql = string.Format(Select, "");
			var sql = string.Format("{0} WHERE em.\"OwnerId\"={1} AND em.\"ThreadId\"=:threadId ORDER BY  em.\"Date\" ASC", selectSql, ownerId);
			using (var c = GetConnection())
			{
				return c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql, new { threadId }, commandType: CommandType.Text)
					.Select(x => x.MapTo()).ToList();
			}
		}

		/// <summary>
		/// Each thread id gets its own parameter; two ids produce "IN (:tid0,:tid1)". An empty list
		/// returns early, because "IN ()" would be invalid.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> GetThread(long ownerId, List<string> threadIds)
		{
			if (!threadIds.Any())
			{
				return new List<Server.Contracts.Entities.Email.EmailMessage>();
			}
			var parameters = new DynamicParameters();
			var refs = new List<string>();
			for (var i = 0; i < threadIds.Count; i++)
			{
				var p = $":tid{i}";
				parameters.Add(p, threadIds[i]);
				refs.Add(p);
			}
			var selectSql = string.Format(Select, "");
			var sql = string.Format("{0} WHERE em.\"OwnerId\"={1} AND em.\"ThreadId\" IN ({2}) ORDER BY  em.\"Date\" ASC", selectSql, ownerId, string.Join(",", refs));
			using (var c = GetConnection())
			{
				return c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql, parameters, commandType: CommandType.Text).Select(x => x.MapTo()).ToList();
			}
		}

		/// <summary>
		/// Returns the ThreadId of any message whose MessageId is in the list and already has one,
		/// or null. With LIMIT 1 and no ORDER BY, the row chosen is unspecified when the messages
		/// carry different thread ids.
		/// </summary>
		public string GetTreadId(List<string> ids)
		{
			if (!ids.Any())
			{
				return null;
			}
			var parameters = new DynamicParameters();
			var cdt = new List<string> { "\"ThreadId\" IS NOT NULL" };
			FillParameters(ids, parameters, cdt);
			var sql = "SELECT em.\"ThreadId\"  FROM public.\"EmailMessages\" AS em " + SqlHelper.GetWhere(cdt, " AND ") + " LIMIT 1";

			using (var c = GetConnection())
			{
				return c.Query<string>(sql, parameters).FirstOrDefault();
			}
		}

		/// <summary>
		/// Appends a single MessageId IN condition with one parameter per id; ["a", "b"] gives
		/// "\"MessageId\" IN(:mid0,:mid1)". Callers check for an empty list before calling.
		/// </summary>
		private static void FillParameters(List<string> ids, DynamicParameters dynamicParameters, List<string> conditions)
		{
			var refs = new List<string>();
			for (var i = 0; i < ids.Count; i++)
			{
				var p = $":mid{i}";
				dynamicParameters.Add(p, ids[i]);
				refs.Add(p);
			}
			conditions.Add("\"MessageId\" IN(" + string.Join(",", refs) + ")");
		}

		/// <summary>
		/// A null or blank thread id is replaced by a new GUID string. The id actually used is
		/// returned, so a null result from GetTreadId can be passed straight in.
		/// </summary>
		public string UpdateTreadId(List<string> ids, string threadId)
		{
			if (string.IsNullOrWhiteSpace(threadId))
			{
				threadId = Guid.NewGuid().ToString();
			}
			var parameters = new DynamicParameters();
			var cdt = new List<string>();
			var refs = new List<string>();
			parameters.Add(":ThreadId", threadId);
			for (var i = 0; i < ids.Count; i++)
			{
				var p = $":mid{i}";
				parameters.Add(p, ids[i]);
				refs.Add(p);
			}
			cdt.Add("\"MessageId\" IN(" + string.Join(",", refs) + ")");
			var sql = "UPDATE public.\"EmailMessages\" SET \"ThreadId\"=:ThreadId " + SqlHelper.GetWhere(cdt, " AND ");

			using (var c = GetConnection())
			{
				c.ExecuteScalar(sql, parameters, commandType: CommandType.Text);
			}
			return threadId;
		}


		/// <summary>
		/// Like GetByExternalId, but matches uids across every folder of the owner.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> GetByOwnerExternalId(long ownerId, List<long> ids)
		{
			if (!ids.FastAny())
			{
				return new List<Server.Contracts.Entities.Email.EmailMessage>(0);
			}
			var sql = $"{Select} WHERE em.\"OwnerId\"={ownerId} AND em.\"Uid\" IN ({string.Join(",", ids.Select(x => $"{x}"))}) ";
			using (var c = GetConnection())
			{
				return c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql).Select(x => x.MapTo()).ToList();
			}
		}

		/// <summary>
		/// Returns the Uid values that already exist in the folder, read as strings.
		/// </summary>
		public List<string> GetExists(long folderId, List<long> ids)
		{
			if (!ids.FastAny())
			{
				return new List<string>(0);
			}
			var sql = $"SELECT \"Uid\" FROM public.\"EmailMessages\" AS em WHERE \"FolderId\"={folderId} AND \"Uid\" IN ({string.Join(",", ids.Select(x => $"{x}"))}) ";
			using (var c = GetConnection())
			{
				return c.Query<string>(sql, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// With ids null or empty, the whole folder is read. Rows with Uid zero or below, such as
		/// drafts given negative uids by UpdateDraft, are dropped before the result is keyed by
		/// Uid. ToDictionary throws if two rows in the folder share a Uid.
		/// </summary>
		public Dictionary<long, ShortEmailMessage> GetExternalIds(long folderId, List<long> ids = null)
		{
			var conditions = new List<string> {$"\"FolderId\"={folderId}"};
			if (ids.FastAny())
			{
				var inclause = string.Join(",", ids.Select(x => $"{x}"));
				conditions.Add("\"Uid\" IN (" + inclause + ")");
			}
			var sql = "SELECT \"Uid\",\"Id\"  FROM public.\"EmailMessages\" AS em " + SqlHelper.GetWhere(conditions, " AND ");
			using (var c = GetConnection())
			{
				return c.Query<ShortEmailMessage>(sql, commandType: CommandType.Text).ToList().Where(s => s.Uid>0).ToDictionary(x => x.Uid);
			}
		}

		/// <summary>
		/// Filters come from GetCondition. Paging is inlined into the SQL: size 20 and offset 40
		/// give "LIMIT(20) OFFSET 40", which is rows 41 to 60 in sort order.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> Get(GetEmailMessageRequest request)
		{
			var parameters = new DynamicParameters();
			var conditions = GetCondition(request, parameters);
			string order = "\"Date\"";


			var orderSort = request.SortOrder == SortMode.Asc ? "ASC" : "DESC";
			var offset = request.Offset;
			var size = request.Size;
			var limit = string.Empty;
			if (offset == 0)
			{
				limit = $" LIMIT({size})";
			}
			else
			{
				limit = $" LIMIT({size}) OFFSET {offset}";
			}
			// A null or unknown sort field keeps the default "\"Date\"". The subject, from and
			// wasread choices add Date as a second sort key, and "id" also sorts by Date.
			switch (request.SortOrderField?.ToLower())
			{
				case "subject":
					order = "em.\"Subject\",em.\"Date\"";
					break;
				case "from":
					order = "em.\"From\",em.\"Date\"";
					break;
				case "id":
				case "date":
				case "timestamp":
					order = "em.\"Date\"";
					break;
				case "wasread":
					order = "em.\"WasRead\",em.\"Date\"";
					break;
			}
			var sql = $"{Select}" +
					  $" {SqlHelper.GetWhere(conditions, " AND ")}" + $" ORDER BY {order} {orderSort} {limit}";

			using (var c = GetConnection())
			{
				return
					c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql, parameters, commandType: CommandType.Text)
						.Select(x => x.MapTo())
						.ToList();

			}
		}

		/// <summary>
		/// Returns the Ids of every message sharing the MessageId of message id, including that
		/// message itself. If that message has a null MessageId, the result is empty.
		/// </summary>
		public List<long> GetLinked(long id)
		{
			var conditions = new List<string>
			{
				$"em.\"MessageId\" IN (SELECT em2.\"MessageId\" FROM public.\"EmailMessages\" em2 WHERE em2.\"Id\"={id} AND em2.\"MessageId\" IS NOT NULL)"
			};

			var sql = "SELECT em.\"Id\" " +
					  "FROM public.\"EmailMessages\" em " + SqlHelper.GetWhere(conditions, " AND ");
			using (var c = GetConnection())
			{
				return c.Query<long>(sql, commandType: CommandType.Text).ToList();

			}
		}

		/// <summary>
		/// Returns the first attachment with that hash, or null.
		/// </summary>
		public Server.Contracts.Entities.Email.EmailMessageAttachment GetEmailMessageAttachments(string hash)
		{
			using (var conn = GetConnection())
			{
				return conn.QueryFirstOrDefault<Server.Contracts.Entities.Email.EmailMessageAttachment>(SelectAttachments + " WHERE \"Hash\"=:hash LIMIT 1", new { hash });
			}
		}

		/// <summary>
		/// Returns the owner's attachments on messages in any folder whose UserEmailId matches.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessageAttachment> GetAttachments(long userId, long userEmailId)
		{
			var sql = $"{SelectAttachments} WHERE \"OwnerId\"={userId} AND \"MessageId\" IN (SELECT \"Id\" FROM public.\"EmailMessages\" WHERE \"FolderId\" IN (SELECT \"Id\" FROM public.\"EmailFolders\" WHERE \"UserEmailId\"=:userEmailId))";
			using (var c = GetConnection())
			{
				return c.Query<Server.Contracts.Entities.Email.EmailMessageAttachment>(sql, new { userEmailId }, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// MAX returns NULL for an empty folder, and Dapper turns that into 0.
		/// </summary>
		public long GetMaxUid(long folderId)
		{
			using (var c = GetConnection())
			{
				return c.ExecuteScalar<int>("SELECT Max(\"Uid\") FROM public.\"EmailMessages\" WHERE \"FolderId\" = :folderId", new { folderId });
			}
		}

		/// <summary>
		/// Uses the same filters as Get, with no ordering or paging.
		/// </summary>
		public List<long> GetIds(GetEmailMessageRequest request)
		{
			var parameters = new DynamicParameters();
			var conditions = GetCondition(request, parameters);
			var sql = "SELECT em.\"Id\"   FROM public.\"EmailMessages\" AS em " + SqlHelper.GetWhere(conditions, " AND ");
			using (var c = GetConnection())
			{
				return c.Query<long>(sql, parameters, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Builds the WHERE fragments, and adds their values to p, for Get, GetIds and the count
		/// methods; callers join the fragments with " AND ". Each filter applies only when its
		/// request field is set.
		/// </summary>
		private static List<string> GetCondition(GetEmailMessageRequest request, DynamicParameters p)
		{
			var conditions = new List<string>();
			if (request.User != null)
			{
				p.Add("userId", request.User.Id);
				conditions.Add("em.\"OwnerId\"=:userId");
			}
			if (request.Ids.FastAny())
			{
				var inclause = string.Join(",", request.Ids.Select(x => x));
				var condition = "em.\"Id\" IN (" + inclause + ")";
				conditions.Add(condition);
			}
			// A positive FolderId takes priority; SearchContext.FolderIds is used only when
			// FolderId is null or not positive, so the two are never combined.
			if (request.FolderId != null && request.FolderId>0)
			{
				p.Add("folderId", request.FolderId);
				conditions.Add("em.\"FolderId\"=:folderId");
			}
			else
			{
				var foldersConditions = request.SearchContext?.FolderIds;
				if (foldersConditions.FastAny())
				{
					var inclause = string.Join(",", foldersConditions);
					conditions.Add("em.\"FolderId\" IN (" + inclause + ")");
				}
			}
			if (request.ExternalIds.FastAny())
			{
				// External ids are written as quoted literals, so "7" becomes '7' in the IN list.
				var inclause = string.Join(",", request.ExternalIds.Select(x => $"'{x}'"));
				var condition = "em.\"Uid\" IN (" + inclause + ")";
				conditions.Add(condition);
			}
			var sc = request.SearchContext;
			if (sc != null)
			{
				if (sc.Labels.FastAny())
				{
					// Only the first label is matched, against each entry of the separated label text.
					p.Add(":label", $"{sc.Labels.FirstOrDefault()}");
					conditions.Add("(:label = ANY(regexp_split_to_array(em.\"Labels\", '[;,]')))");
				}
				if (!string.IsNullOrEmpty(sc.To))
				{
					p.Add(":likeTo", "%" + sc.To + "%");
					conditions.Add("(em.\"To\" ILIKE :likeTo)");
				}
				if (!string.IsNullOrEmpty(sc.From))
				{
					p.Add(":likeFrom", "%" + sc.From + "%");
					conditions.Add("(em.\"From\" ILIKE :likeFrom)");
				}
				if (!string.IsNullOrEmpty(sc.Body))
				{
					p.Add(":likeBody", "%" + sc.Body + "%");
					conditions.Add("(em.\"HtmlBody\" ILIKE :likeBody)");
				}
				if (!string.IsNullOrEmpty(sc.Subject))
				{
					p.Add(":likeSubject", "%" + sc.Subject + "%");
					conditions.Add("(em.\"Subject\" ILIKE :likeSubject)");
				}
				// The free-text query matches Subject, HtmlBody, From, To or Cc; Bcc and the plain
				// Body are not searched.
				if (!string.IsNullOrEmpty(sc.Query))
				{
					p.Add(":likeQuery", "%" + sc.Query + "%");
					conditions.Add(
						"(em.\"Subject\" ILIKE :likeQuery OR em.\"HtmlBody\" ILIKE :likeQuery OR em.\"From\" ILIKE :likeQuery OR em.\"To\" ILIKE :likeQuery " +
						" OR em.\"Cc\" ILIKE :likeQuery)");
				}
				if (sc.StartDate != null)
				{
					p.Add(":startDate", sc.StartDate);
					conditions.Add("em.\"Date\">=:startDate");
				}
				// The start date is inclusive and the end date exclusive. A start at midnight of
				// one day and an end at midnight of the next cover exactly that day.
				if (sc.EndDate != null)
				{
					p.Add(":endDate", sc.EndDate);
					conditions.Add("em.\"Date\"<:endDate");
				}
				if (sc.HasAttachments != null)
				{
					p.Add(":HasAttachments", sc.HasAttachments);
					conditions.Add("em.\"HasAttachments\"=:HasAttachments");
				}
				if (sc.WasRead != null)
				{
					p.Add(":WasRead", sc.WasRead);
					conditions.Add("em.\"WasRead\"=:WasRead");
				}
				if (sc.IsImportant != null)
				{
					p.Add(":IsImportant", sc.IsImportant);
					conditions.Add("em.\"Important\"=:IsImportant");
				}
				if (sc.Size != null)
				{
					// The comparison operator comes from CompareType, and the size is written into
					// the SQL as a number.
					var compare = sc.CompareType.GetConditionSing();
					conditions.Add($"em.\"Size\"{compare}{sc.Size}");
				}
			}
			// Unless IncludeChildren is set, only top-level messages without a parent match.
			if (!request.IncludeChildren)
			{
				conditions.Add("em.\"ParentId\" is null");
			}
			return conditions;
		}

		public int GetCount(GetEmailMessageRequest request)
		{
			var parameters = new DynamicParameters();
			var conditions = GetCondition(request, parameters);
			var sql = "SELECT Count(*) FROM public.\"EmailMessages\" as em " + SqlHelper.GetWhere(conditions, " AND ");
			using (var c = GetConnection())
			{
				return c.ExecuteScalar<int>(sql, parameters, commandType: CommandType.Text);
			}
		}

		public int GetUnreadCount(GetEmailMessageRequest request)
		{
			var parameters = new DynamicParameters();
			var conditions = GetCondition(request, parameters);
			// Adds an unread filter on top of the request's conditions. The column is unqualified,
			// which works because only em is in the FROM clause.
			conditions.Add("\"WasRead\"=False");
			var sql = "SELECT Count(*) FROM public.\"EmailMessages\" as em " + SqlHelper.GetWhere(conditions, " AND ");
			using (var c = GetConnection())
			{
				return c.ExecuteScalar<int>(sql, parameters, commandType: CommandType.Text);
			}
		}

		public List<Counters> GetsCounters(GetEmailMessageRequest request)
		{
			var parameters = new DynamicParameters();
			var conditions = GetCondition(request, parameters);
			// The self join on the same Id keeps em2 only for unread rows, so count(em2.Id) counts
			// unread messages while count(em.Id) counts all of them. A folder with 10 matching
			// messages, 3 of them unread, gives TotalCount 10 and UnreadCount 3. Folders with no
			// matching rows are absent from the result.
			var sql = "SELECT em.\"FolderId\" as \"Id\",count(em.\"Id\") as \"TotalCount\",count(em2.\"Id\") as \"UnreadCount\" " +
					  "FROM public.\"EmailMessages\" em " +
					  "LEFT JOIN public.\"EmailMessages\" em2 ON em2.\"Id\"=em.\"Id\" AND em2.\"WasRead\"=False " + SqlHelper.GetWhere(conditions, " AND ") +
					  " GROUP BY em.\"FolderId\"";
			using (var c = GetConnection())
			{
				return c.Query<Counters>(sql, parameters, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Returns the owner's direct children of one message, newest first.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> GetChildren(long id, long userId)
		{
			var selectSql = string.Format(Select);
			var sql = $"{selectSql} WHERE em.\"ParentId\"={id} AND em.\"OwnerId\"={userId} ORDER BY  em.\"Date\" DESC";
			using (var c = GetConnection())
			{
				return c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql, commandType: CommandType.Text).Select(x => x.MapTo()).ToList();
			}
		}

		/// <summary>
		/// Fetches the children of several parents in one query, in no set order; an empty list
		/// returns early.
		/// </summary>
		public List<Server.Contracts.Entities.Email.EmailMessage> GetChildren(List<long> ids, long userId)
		{
			if (!ids.FastAny())
			{
				return new List<Server.Contracts.Entities.Email.EmailMessage>();
			}
			var sql = $"{Select} WHERE em.\"ParentId\" IN ({string.Join(",", ids)}) AND em.\"OwnerId\"={userId}";
			using (var c = GetConnection())
			{
				return c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql, commandType: CommandType.Text).Select(x => x.MapTo()).ToList();
			}
		}

		/// <summary>
		/// Attachments with Id 0 are streamed into the temp table and inserted in bulk. Attachments
		/// with an existing Id are collected and updated one by one afterwards. Hashes are filled
		/// in before that branch, so both paths store one. The CREATE succeeds only once per
		/// database session, for the same reason as in InsertMessages.
		/// </summary>
		private void SaveAttachments(List<Server.Contracts.Entities.Email.EmailMessageAttachment> items, NpgsqlConnection conn, bool skipStored = false)
		{
			conn.Execute(@"
CREATE TEMPORARY TABLE tmp_insert_attachments
(
	""Hash"" character varying(64) NOT NULL,
	""MessageId"" BIGINT NOT NULL,
	""OwnerId"" BIGINT NOT NULL,
	""FileName"" character varying(500) NOT NULL,
	""FileId"" BIGINT NULL,
	""MimeType"" character varying(128) NOT NULL,
	""Size"" BIGINT NULL,
	""Cid"" character varying(512) NULL
);");
			var update = new List<Server.Contracts.Entities.Email.EmailMessageAttachment>();
			using (var importer =
				conn.BeginBinaryImport("copy tmp_insert_attachments from STDIN (FORMAT BINARY)"))
			{
				foreach (var item in items)
				{
					if (string.IsNullOrEmpty(item.Hash))
					{
						item.Hash = StringHelper.GetSha1Hash($"{item.MessageId}_{item.FileName}");
					}

					if (item.Id == 0)
					{
						// Eight values per row, in the column order of the temp table.
						importer.StartRow();
						importer.Write(item.Hash);
						importer.Write(item.MessageId);
						importer.Write(item.OwnerId);
						importer.Write(item.FileName);
						if (item.FileId != null)
						{
							importer.Write(item.FileId.Value);
						}
						else
						{
							importer.WriteNull();
						}

						importer.Write(item.MimeType);
						importer.Write(item.Size);

						importer.Write(item.Cid);
					}
					else
					{
						update.Add(item);
					}
				}
				// A failed COPY is written to the console and rethrown, so the caller's
				// transaction in Save can roll back.
				try
				{
					importer.Complete();
					importer.Close();
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
					throw;
				}

				// With skipStored, rows whose hash is already stored are skipped, so the attachments
				// of a message stored again under its folder and uid are not inserted again.
				conn.Execute(@"
insert into public.""EmailAttachments""(
	""Hash"",
	""MessageId"",
	""OwnerId"",
	""FileName"",
	""FileId"",
	""MimeType"",
	""Size"",
	""Cid""
)
select
	a.""Hash"",
	a.""MessageId"",
	a.""OwnerId"",
	a.""FileName"",
	a.""FileId"",
	a.""MimeType"",
	a.""Size"",
	a.""Cid""
from tmp_insert_attachments a
where not :skipStored or not exists (select 1 from public.""EmailAttachments"" e where e.""Hash"" = a.""Hash"");", new { skipStored });
				if (update.Count > 0)
				{
					// Dapper runs this statement once per element of the update list, binding each
					// attachment's properties by name.
					conn.Execute(@"
update public.""EmailAttachments"" set
	""FileId"" = :FileId,
	""MessageId"" = :MessageId,
	""OwnerId"" = :OwnerId,
	""FileName"" = :FileName,
	""MimeType"" = :MimeType,
	""Hash"" = :Hash,
	""Size"" = :Size
where ""Id"" = :Id", update);
				}
			}
		}
		/// <summary>
		/// Dapper runs the UPDATE once per item, setting only Important and WasRead.
		/// </summary>
		public void Update(List<ShortEmailMessage> items)
		{
			using (var c = GetConnection())
			{
				c.Execute("UPDATE public.\"EmailMessages\" SET \"Important\" = :Important, \"WasRead\" = :WasRead WHERE \"Id\" = :Id", items);
			}
		}

		/// <summary>
		/// The flags choose which columns are set, and a comma is added before every column after
		/// the first. Important|Uid gives SET "Important" = :Important,"Uid" = :Uid. At least one
		/// of the five flags must be set, or the SET list is empty. The statement runs once per
		/// message.
		/// </summary>
		public void SaveData(List<Server.Contracts.Entities.Email.EmailMessageData> messages, EmailMessageDataItems items)
		{
			var sql = new StringBuilder("UPDATE public.\"EmailMessages\" SET ");

			var itemsCount = 0;
			if (items.HasFlag(EmailMessageDataItems.Labels))
			{
				sql.Append("\"Labels\" = :Labels");
				itemsCount++;
			}
			if (items.HasFlag(EmailMessageDataItems.Important))
			{
				if (itemsCount > 0)
				{
					sql.Append(',');
				}
				sql.Append("\"Important\" = :Important");
				itemsCount++;
			}
			if (items.HasFlag(EmailMessageDataItems.WasRead))
			{
				if (itemsCount > 0)
				{
					sql.Append(',');
				}
				sql.Append("\"WasRead\" = :WasRead");
				itemsCount++;
			}
			if (items.HasFlag(EmailMessageDataItems.Uid))
			{
				if (itemsCount > 0)
				{
					sql.Append(',');
				}
				sql.Append("\"Uid\" = :Uid");
				itemsCount++;
			}
			if (items.HasFlag(EmailMessageDataItems.FolderId))
			{
				if (itemsCount > 0)
				{
					sql.Append(',');
				}
				sql.Append("\"FolderId\" = :FolderId");
				itemsCount++;
			}
			
			sql.Append(" WHERE \"Id\" = :Id");
			
			using (var c = GetConnection())
			{
				c.Execute(sql.ToString(), messages);
			}
		}

		public List<Server.Contracts.Entities.Email.EmailMessageData> GetData(GetEmailMessageDataRequest request, EmailMessageDataItems items)
		{
			var sql = new StringBuilder("SELECT m.\"Id\", m.\"OwnerId\", m.\"ParentId\", m.\"FolderId\", m.\"Labels\", m.\"WasRead\", m.\"WasSent\", m.\"WasReplied\", m.\"IsDeleted\", m.\"Important\", m.\"Uid\", m.\"To\", m.\"From\", m.\"ThreadId\"");
			// Only the IsRevoked flag changes the query: it adds the left join and a column that
			// is true when the MessageId appears in RevokeEmailMessages.
			var needCheckRevoke = items.HasFlag(EmailMessageDataItems.IsRevoked);
			if (needCheckRevoke)
			{
				sql.Append(", r.\"MessageId\" IS NOT NULL AS \"IsRevoked\"");
			}

			sql.Append(" FROM public.\"EmailMessages\" m ");

			if (needCheckRevoke)
			{
				sql.Append(" LEFT JOIN public.\"RevokeEmailMessages\" r ON r.\"MessageId\" = m.\"MessageId\"");
			}
			
			object parameters = null;
			
			// A non-empty Ids list wins, and no parameters are bound. Otherwise the folder is
			// filtered, and a MinUid or MaxUid of zero or below leaves that side of the range
			// open.
			if (request.Ids?.Count > 0)
			{
				sql.Append(" WHERE m.\"Id\" IN (" + string.Join(',', request.Ids) + ")");
			}
			else
			{
				sql.Append(" WHERE m.\"FolderId\" = :FolderId");

				var parametersWithValue = new DynamicParameters();

				parametersWithValue.Add("FolderId", request.FolderId);

				if (request.MinUid > 0)
				{
					sql.Append(" AND m.\"Uid\" >= :minUid");
					parametersWithValue.Add("minUid", request.MinUid);
				}
			
				if (request.MaxUid > 0)
				{
					sql.Append(" AND m.\"Uid\" <= :maxUid");
					parametersWithValue.Add("maxUid", request.MaxUid);
				}

				parameters = parametersWithValue;
			}
			
			using (var c = GetConnection())
			{
				return c.Query<Server.Contracts.Entities.Email.EmailMessageData>(sql.ToString(), parameters).ToList();
			}
		}

		/// <summary>
		/// QuerySingleOrDefault returns 0 when no row matches and throws if more than one does.
		/// </summary>
		public long GetMessageId(long folderId, long uid, long userId)
		{
			using (var c = GetConnection())
			{
				return c.QuerySingleOrDefault<long>("SELECT \"Id\" FROM public.\"EmailMessages\" WHERE \"FolderId\" = :folderId AND \"Uid\" = :uid AND \"OwnerId\" = :userId", new { folderId, uid, userId });
			}
		}

		/// <summary>
		/// Receives the rows returned by the upsert in InsertMessages, which are used to match new
		/// Ids back to messages by FolderId and Uid.
		/// </summary>
		private class InsertedMessageMap
		{
			public long Id { get; set; }
			public long FolderId { get; set; }
			public long Uid { get; set; }
		}
		
	}
}
