/*
 * Reads and writes mail messages, their attachments, revocation records and attachment files in
 * SQL Server through Dapper. Each public method opens its own connection from GetConnection inside
 * a using block and runs one statement or one batch. Message reads select the _select column list
 * into EmailMessageData rows and turn each one into an EmailMessage with MapTo. GetCondition turns
 * a GetEmailMessageRequest into WHERE fragments plus parameters, and GetIds, Get, GetCount,
 * GetUnreadCount and GetsCounters all share it. Saving a message also saves its attachments, after
 * giving them the message's Id and OwnerId, so message rows are written before their attachments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Entities;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Dal.Impl.Emails
{
    /// <summary>
    /// Repository for the EmailMessages and EmailAttachments tables; the base class is given the
    /// storage-server connection name and supplies GetConnection.
    /// </summary>
    public sealed class EmailMessageRepository : RepositoryBase, IEmailMessageRepository
    {
        readonly IEmailAddressBookRepository _addressBookRepository;
        #region sql

        /// <summary>
        /// The {0} placeholder takes either an empty string or a " TOP (n)" clause, placed right
        /// after SELECT. The NOLOCK hint lets reads see rows that other transactions have not
        /// committed yet. Column names must match the EmailMessageData properties, because Dapper
        /// maps result columns to properties by name.
        /// </summary>
        readonly string _select = @"SELECT {0} em.[HasThreadAttachments],em.[MessageId],em.[IsDeleted],em.[Id] ,em.[Subject] ,em.[From],em.[To],em.[Cc],em.[Bcc],em.[Body],em.[HtmlBody],em.[FolderId],em.[OwnerId],em.[Uid],em.[Timestamp],em.[WasSent],em.[WasRead],em.[IsDeleted],em.[Date],em.[HasAttachments],em.[Important],em.[WasReplied],em.[Size],em.[ParentId],em.[HasChildren],em.[Labels],em.[ThreadId] FROM [dbo].[EmailMessages] em WITH(nolock) ";
        
        /// <summary>
        /// Has no WHERE clause; each caller appends its own filter to this text.
        /// </summary>
        readonly string _selectAttachments = "SELECT [Id],[Hash],[FileId],[MessageId],[OwnerId],[FileName],[MimeType],[Timestamp],[Size],[Cid] " +
                                             " FROM [dbo].[EmailAttachments] with(nolock)";
        #endregion

        /// <summary>
        /// The connection name passed to the base decides which database every query in this class
        /// runs against.
        /// </summary>
        public EmailMessageRepository(IEmailAddressBookRepository addressBookRepository)
            : base(ConstsRepositories.R7StorageServerConnection)
        {
            _addressBookRepository = addressBookRepository;
        }

        public List<EmailMessageAttachment> GetAttachments(long userId, long userEmailId)
        {
            // The owner id is a long, so it can only put digits into the statement. This returns
            // the attachments the user owns in the messages of the mail account's folders.
            var sql = string.Format($"{_selectAttachments} WHERE [OwnerId]={userId} AND [MessageId] IN (SELECT [Id] FROM [dbo].[EmailMessages] WHERE [FolderId] IN (SELECT [Id] FROM [dbo].[EmailFolders] WHERE [UserEmailId]=@userEmailId))");
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageAttachment>(sql, new { userEmailId }).ToList();

            }
        }
        
        public List<long> GetIds(GetEmailMessageRequest request)
        {
            var p = new DynamicParameters();
            // The out argument replaces p, so the parameters used by the query are exactly the
            // ones GetCondition registered for its fragments.
            var lConditions = GetCondition(request, out p);
            // Returns only message ids for the same filters that Get(request) uses, with no
            // ordering and no paging.
            var sql = $"SELECT em.[Id]   FROM [dbo].[EmailMessages]  em WITH(nolock) " + SqlHelper.GetWhere(lConditions, " AND ");
            using (var db = GetConnection())
            {
                return db.Query<long>(sql,p).ToList();
            }
        }
        
        public void Delete(long id)
        {
            // Removes only the message row; its attachment and file rows stay, unlike in the list
            // overload below.
            var sql = "DELETE FROM [dbo].[EmailMessages] WHERE [Id] =@id";
            using (var db = GetConnection())
            {
                db.Execute(
                    sql,
                    new
                    {
                        id
                    }
                );
            }
        }

        /// <summary>
        /// Deletes the messages with their attachments and the attachments' files.
        /// </summary>
        public void Delete(IList<long> ids)
        {
            // An empty list returns early, since joining it would produce "IN ()", which SQL
            // Server rejects.
            if (!ids.Any())
                return;
            // The ids are longs, so the list holds only digits and commas, e.g. [3, 7] becomes
            // "3,7".
            var inclause = string.Join(",", ids);
            // The order matters. Files goes first because it finds its FileIds through
            // EmailAttachments rows, which the second statement deletes. Attachments go before
            // messages. All three statements go to the server as one batch in one Execute call.
            var sql = "DELETE FROM [dbo].[Files] WHERE [Id] IN (SELECT [FileId] FROM [dbo].[EmailAttachments] WHERE [MessageId] IN (" + inclause + "));" +
                "DELETE FROM [dbo].[EmailAttachments] WHERE [MessageId] IN (" + inclause + ");" +
                "DELETE FROM [dbo].[EmailMessages] WHERE [Id] IN (" + inclause + ");";
            using (var db = GetConnection())
                db.Execute(sql);
        }

        public void MarkAsRead(long ownerId, long[] ids, bool wasRead)
        {
            // FastAny decides whether there is anything to update; without this check an empty
            // array would give "IN ()".
            if (!ids.FastAny())
            {
                return;
            }
            // The OwnerId condition means ids that belong to another owner are left unchanged.
            var sql = $"UPDATE [dbo].[EmailMessages] SET [WasRead]=@WasRead where [OwnerId]=@ownerId AND [Id] IN ({string.Join(",", ids)})";
            using (var db = GetConnection())
            {
                db.Execute(
                    sql,
                    new
                    {
                        ownerId,wasRead
                    }
                );
            }
        }
        
        public void MarkFolderAsRead(long ownerId, long folderId, bool wasRead)
        {
            // Sets the read flag on every message of the folder at once, limited to rows of the
            // given owner.
            var sql = "UPDATE [dbo].[EmailMessages] SET [WasRead]=@WasRead where [OwnerId]=@ownerId AND [FolderId] =@folderId";
            using (var db = GetConnection())
            {
                db.Execute(
                    sql,
                    new
                    {
                        folderId,ownerId,wasRead
                    }
                );
            }
        }

        public void Save(List<EmailMessage> items)
        {
            // Inserts the row only if no row with the same FolderId and Uid exists, then selects
            // the Id for that pair. So the statement returns the new Id on insert, or the existing
            // Id on a duplicate, and in that case leaves the existing row unchanged. ExecuteScalar
            // reads that Id, because the INSERT returns no result set.
            var sql = @" INSERT INTO [dbo].[EmailMessages] " +
                                   " ([HasThreadAttachments],[MessageId],[Size],[Subject] ,[From],[To],[Cc],[Bcc],[Body],[HtmlBody],[FolderId],[OwnerId],[Uid],[WasSent],[WasRead],[Date],[HasAttachments],[Important],[Labels])" +
                                   " SELECT @HasThreadAttachments,@MessageId,@Size,@Subject,@From,@To, @Cc, @Bcc, @Body, @HtmlBody, @FolderId, @OwnerId,@Uid,@WasSent,@WasRead,@Date,@HasAttachments,@Important,@labels WHERE NOT EXISTS" +
                                   "(SELECT [Id] FROM [dbo].[EmailMessages] AS c  WHERE c.[FolderId]=@FolderId AND c.[Uid]=@Uid)" +
                                   ";SELECT [Id] FROM [dbo].[EmailMessages] AS c  WHERE c.[FolderId]=@FolderId AND c.[Uid]=@Uid";
            
            // The update path changes only flags, labels, thread links, MessageId, FolderId and
            // Uid. Subject, addresses, bodies, Date and Size stay as stored; UpdateFull is the
            // method that rewrites them.
            var sqlUpdate = "UPDATE [dbo].[EmailMessages]" +
															 " SET [HasThreadAttachments]=@HasThreadAttachments,[MessageId]=@MessageId,[Labels]=@labels,[HasChildren]=@HasChildren,[WasSent]=@WasSent,[WasRead]=@WasRead,"+
															 "[FolderId]=@FolderId, [Important]=@Important,[Uid]=@Uid,[WasReplied]=@WasReplied,[ParentId]=@ParentId " +
															" where [Id]=@Id";
            
            using (var db = GetConnection())
            {
                foreach (var item in items)
                {
                    // Labels are stored as a semicolon-joined string, e.g. [4, 9] becomes "4;9",
                    // and null becomes an empty string. GetCondition's label filter relies on this
                    // format.
                    var labels = string.Join(";",item.Labels??new List<long>());
                    
                    var cc = string.Join(";", item.Cc ?? new List<string>());
                    var bcc = string.Join(";", item.Bcc ?? new List<string>());
                    // Unlike Cc and Bcc, To has no null fallback, so item.To must be set;
                    // string.Join throws ArgumentNullException on null.
                    var to = string.Join(";", item.To);
                    var data = new
                    {
                        item.MessageId,
                        item.Body,
                        item.FolderId,
                        item.Id,
                        item.HtmlBody,
                        item.OwnerId,
                        item.Subject,
                        item.ParentId,
                        item.Uid,
                        item.WasRead,
                        item.WasSent,
                        bcc,
                        cc,
                        to,
                        from=item.From?.ToString()??string.Empty,
                        item.Date,
                        item.Size,
                        item.HasAttachments,
                        item.Important,
                        item.WasReplied,
                        item.IsDeleted,
                        item.HasChildren,
                        item.HasThreadAttachments,
                        labels
                    };

                    // A positive Id means the row already exists and is updated. Zero or a
                    // negative Id means insert.
                    if (item.Id > 0)
                    {
                        db.Execute(sqlUpdate, data);
                    }
                    else
                    {
                        // Writing the Id back lets the caller see the stored id, and lets the
                        // attachments below point at it.
                        item.Id= db.ExecuteScalar<long>(sql, data);
                    }

                    
                    // Every attachment gets the message's Id and OwnerId before it is saved, so
                    // the attachment rows reference the row written just above. The attachment
                    // Save opens its own connections, separate from db.
                    if (item.Attachments.FastAny())
                    {
                        item.Attachments.ForEach(x=> 
                        {
                            x.MessageId = item.Id;
                            x.OwnerId = item.OwnerId;
                        });
                        Save(item.Attachments);
                    }
                }
            }
        }
        
        public void Save(List<EmailMessageAttachment> items)
        {
            // Duplicates are found by Hash across the whole table, not per message. An attachment
            // whose hash already exists gets that row's Id and no new row is added.
            var sql = " INSERT INTO [dbo].[EmailAttachments] " +
                                   " ([Cid],[FileId],[MessageId],[OwnerId],[FileName],[MimeType],[Hash],[Size])" +
                                   " SELECT @Cid,@FileId,@MessageId,@OwnerId,@FileName,@MimeType,@Hash,@Size WHERE NOT EXISTS" +
                                   "(SELECT [Id] FROM [dbo].[EmailAttachments] AS c  WHERE c.[Hash]=@Hash)" +
                                   ";SELECT [Id] FROM [dbo].[EmailAttachments] AS c  WHERE c.[Hash]=@Hash";
            
            // Cid is not among the columns this update sets.
            var sqlUpdate = " UPDATE [dbo].[EmailAttachments]" +
                                   " SET [FileId]=@FileId,[MessageId]=@MessageId,[OwnerId]=@OwnerId,[FileName]=@FileName,[MimeType]=@MimeType,[Hash]=@Hash,[Size]=@Size" +
                                   " WHERE [Id]=@id ";
            
            foreach (var item in items)
            {
                // Each attachment uses a fresh connection, so a failure partway through leaves the
                // earlier attachments saved.
                using (var db = GetConnection())
                {
                    // A missing hash is built from the message id and file name. For MessageId 42
                    // and FileName "a.pdf" it is the SHA-1 of "42_a.pdf". Two attachments of one
                    // message with the same file name therefore get the same hash, and the second
                    // one takes the first one's Id.
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        item.Hash = StringHelper.GetSha1Hash(string.Format("{0}_{1}", item.MessageId, item.FileName));
                    }
                    var data = new
                    {
                        item.Cid,
                        item.FileId,
                        item.Hash,
                        item.MessageId,
                        item.Id,
                        item.FileName, 
                        item.OwnerId, 
                        item.MimeType, 
                        item.Size
                    };
                    if (item.Id > 0)
                    {
                        // The UPDATE returns no rows, so the scalar result is discarded and
                        // item.Id stays as it was.
                        db.ExecuteScalar(sqlUpdate, data);
                    }
                    else
                    {
                        item.Id = db.ExecuteScalar<long>(sql, data);
                    } 
                    
                }
            }
        }
        
        public void UpdateFull(EmailMessage item)
        {
            // Builds the same semicolon-joined label text as Save, with an empty string for null
            // labels.
            var labels= item.Labels!=null? string.Join(';', item.Labels):string.Empty;
            
            // Rewrites every content and flag column of the row with the given Id, including those
            // that Save's update path leaves alone.
            var sql = "UPDATE [dbo].[EmailMessages]  " +
                                   "SET [Subject]=@Subject,[From]=@From,[To]=@To, [Cc]=@Cc, [Bcc]=@Bcc, [Body]=@Body,[HtmlBody]=@HtmlBody,"+
                                   "[HasAttachments]=@HasAttachments,[IsDeleted]=@IsDeleted,"+
                                   "[Size]=@Size,[Date]=@Date,[MessageId]=@MessageId,[Labels]=@labels, [HasChildren]=@HasChildren,[WasSent]=@WasSent,[HasThreadAttachments]=@HasThreadAttachments,"+
                                   "[WasRead]=@WasRead,[FolderId]=@FolderId, [Important]=@Important,[Uid]=@Uid,[WasReplied]=@WasReplied,[ParentId]=@ParentId " +
                                   "where [Id]=@id;";
					var cc = string.Join(";", item.Cc ?? new List<string>());
					var bcc = string.Join(";", item.Bcc ?? new List<string>());
					// Null address lists are stored as empty strings. A null From, further down,
					// is stored as NULL, unlike Save, which stores an empty string.
					var to = string.Join(";", item.To ?? new List<string>());
					var htmlBody=item.HtmlBody;
            using (var db = GetConnection())
            {
	            db.Execute(
                    sql,
                    new
                    {
                       item.MessageId,
                        item.Body,
                        item.FolderId,
                        item.Id,
                        htmlBody,
                        item.OwnerId,
                        item.Subject,
                        item.ParentId,
                        item.Uid,
                        item.WasRead,
                        item.WasSent,
                        bcc,
                        cc,
                        to,
                        item.Size,
                        from=item.From?.ToString(),
                        item.Date,
                        item.HasAttachments,
                        item.Important,
                        item.WasReplied,
                        item.HasChildren,
                        item.IsDeleted,
                        item.HasThreadAttachments,
                        labels
                    }
                );
            }
        }

        public List<EmailMessage> Get(List<long> ids)
        {
            // An empty list returns early, so no "IN ()" statement is built.
            if (!ids.Any()) return new List<EmailMessage>(0);
            // The empty format argument means no TOP clause. There is no ORDER BY, so rows come
            // back in whatever order the server chooses.
            var sql = string.Format(_select, "") + $" WHERE [Id] IN ({string.Join(",",ids)})";
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql).ToList().Select(x=>x.MapTo()).ToList();
            }
        }
        
        public List<string> IsRevoked(List<string> messageIds)
        {
            // Dapper expands the list parameter into one parameter per item. The result is the
            // subset of the given MessageIds that appear in the revocation table.
            var sql = "SELECT [MessageId] FROM [dbo].[RevokeEmailMessages] WHERE [MessageId] IN @messageId";
            using (var db = GetConnection())
            {
                return db.Query<string>(sql,new{messageId=messageIds}).ToList();
            }
        }
        
        public void RevokeMessage(string messageId, long id)
        {
            // Records the revocation and soft-deletes, by setting IsDeleted, every other row with
            // the same MessageId, keeping only the row with the given id. Both statements run as
            // one batch.
            var sql = "INSERT INTO [dbo].[RevokeEmailMessages] ([MessageId]) VALUES(@messageId);"+
                            "UPDATE [dbo].[EmailMessages] SET [IsDeleted]=1 WHERE [MessageId]=@messageId AND [Id]<>@id";
            
            using (var db = GetConnection())
            {
                db.Execute(sql,new{messageId,id});
            }
        }
        
        public List<EmailMessage> GetAll(long? startId, int size)
        {
            // Keyset paging: the OFFSET is fixed at 0, and skipping earlier rows comes from the Id
            // filter. With startId 100 and size 50 it returns the first 50 rows with Id above 100,
            // in ascending Id order. A null startId starts from the lowest Id, and the caller
            // passes the last Id it received to get the next page.
            var sql = string.Format("{0} WHERE (@startId IS NULL OR em.[Id] >@startId) ORDER BY em.[Id] ASC OFFSET {1} ROWS FETCH NEXT {2} ROWS ONLY",string.Format(_select, ""),0,size);
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql, new{startId}).ToList().Select(x=>x.MapTo()).ToList();
            }
        }

        public void DeleteAttachments(List<long> messageIds)
        {
            // An empty list returns early, since it would produce "IN ()".
            if (!messageIds.Any())
            {
                return;
            }
            
            // Removes attachment rows only. Their Files rows stay, unlike in Delete(IList<long>).
            var sql = $"DELETE FROM [dbo].[EmailAttachments] WHERE [MessageId] IN ("+string.Join(",",messageIds)+")";
            using (var db = GetConnection())
            {
                db.Execute(sql);
            }
        }
        
        public void DeleteAttachments(long messageId, long fileId)
        {
            // Deletes only attachments that match both the message and the file.
            var sql = $"DELETE FROM [dbo].[EmailAttachments] WHERE [MessageId]=@messageId AND [FileId]=@fileId";
            using (var db = GetConnection())
            {
                db.Execute(sql,new{fileId,messageId});
            }
        }
        
        public List<EmailMessage> GetThread(long ownerId, string threadId)
        {
            var sqlSelect = string.Format(_select, "");

            // Returns the owner's messages in one thread, newest first by Date.
            var sql = $"{sqlSelect} WHERE [OwnerId]={ownerId} AND [ThreadId]=@threadId " +
                      " ORDER BY " +
                      " em.[Date] DESC";
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql,new{threadId}).ToList().Select(x=>x.MapTo()).ToList();
            }
        }
        
        public List<EmailMessage> GetThread(long ownerId, List<string> threadIds)
        {
            if (!threadIds.Any())
            {
                return new List<EmailMessage>();
            }
            var sqlSelect = string.Format(_select, "");

            // Dapper expands threadIds into one parameter per item. The empty-list check above
            // returns before any query is built.
            var sql = $"{sqlSelect} WHERE [OwnerId]={ownerId} AND [ThreadId] IN @threadIds " +
                      " ORDER BY " +
                      " em.[Date] DESC";
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql,new{threadIds}).ToList().Select(x=>x.MapTo()).ToList();
            }
        }
        
        public string GetTreadId(List<string> ids)
        {
            if (!ids.Any())
            {
                return null;
            }

            // TOP 1 without ORDER BY: if the given MessageIds belong to rows with different
            // ThreadIds, which one is returned is not determined. It returns null when none has a
            // thread id or the list is empty.
            var sql = "SELECT TOP 1 em.[ThreadId]  FROM [dbo].[EmailMessages] AS em" +
                      " WHERE [MessageId] IN @ids AND [ThreadId] IS NOT NULL";
            using (var db = GetConnection())
            {
                return db.Query<string>(sql,new{ids}).FirstOrDefault();
            }
        }

        public List<EmailMessage> GetByExternalId(long folderId, List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<EmailMessage>(0);
            }
            // Each Uid is written as a quoted literal, e.g. [5, 6] becomes "'5','6'".
            var idsString = string.Join(",",ids.Select(x=>string.Format("'{0}'",x)));
            var sqlSelect = string.Format(_select, "");
            
            // Looks the messages up by their Uid within one folder.
            var sql = $"{sqlSelect} WHERE [FolderId]={folderId} AND [Uid] IN ({idsString}) ";
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql).ToList().Select(x=>x.MapTo()).ToList();
            }
        }
        
        /// <summary>
        /// With null or empty ids, only the folder filter applies and every message of the folder
        /// is returned.
        /// </summary>
        public Dictionary<long, ShortEmailMessage> GetExternalIds(long folderId, List<long> ids = null)
        {
            var conditions = new List<string>();
            conditions.Add(string.Format("[FolderId]={0}",folderId));
            if (ids.FastAny())
            {
                var idsString = string.Join(",",ids.Select(x=>string.Format("'{0}'",x)));
                conditions.Add("[Uid] IN (" + idsString + ")");
            }
            
            var sql = $"SELECT [Uid],[Id] FROM [dbo].[EmailMessages] em WITH(nolock) " + SqlHelper.GetWhere(conditions," AND ");
            using (var db = GetConnection())
            {
                // Keys the result by Uid. ToDictionary throws ArgumentException if two rows in the
                // folder share a Uid. Save's NOT EXISTS check keeps the pair (FolderId, Uid)
                // unique for the rows it inserts.
                return db.Query<ShortEmailMessage>(sql).ToList().ToDictionary(x=>x.Uid);
            }
        }
        
        public EmailMessageAttachment GetEmailMessageAttachment(long id)
        {
            var sql = _selectAttachments +  " WHERE [Id]=@id";
            using (var db = GetConnection())
            {
                // Returns null when no attachment has that Id.
                return db.Query<EmailMessageAttachment>(sql,new{id}).ToList().FirstOrDefault();
            }
        }
        
        public string UpdateTreadId(List<string> ids, string threadId)
        {
            var sql = " UPDATE [dbo].[EmailMessages]" +
                                    " SET [ThreadId]=@ThreadId" +
                                    " WHERE [MessageId]=@MessageId";
            var guid = System.Guid.NewGuid();
            
            // A blank threadId is replaced by a new GUID string, so the given messages start a new
            // thread.
            if (string.IsNullOrWhiteSpace(threadId))
            {
                threadId = guid.ToString();
            }
            // Each MessageId is updated on its own connection, and every row with that MessageId
            // is changed regardless of owner. An empty list updates nothing but still returns the
            // thread id.
            foreach (var id in ids)
            {
                using (var db = GetConnection())
                {
                    db.ExecuteScalar(sql, new
                    {
                        threadId,MessageId=id
                    });
                }
            }

            // Returns the thread id actually written, so the caller learns the new GUID when one
            // was made.
            return threadId;
        }
        
        public List<EmailMessage> GetByOwnerExternalId(long ownerId, List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<EmailMessage>(0);
            }
            // Unlike GetByExternalId, the Uids here are not quoted, and the search covers all of
            // the owner's folders rather than one folder.
            var idsString = string.Join(",",ids.Select(x=>string.Format("{0}",x)));
            var sqlSelect = string.Format(_select, "");
            
            var sql = $"{sqlSelect} WHERE [OwnerId]={ownerId} AND [Uid] IN ({idsString}) ";
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql).ToList().Select(x=>x.MapTo()).ToList();
            }
        }
     
        public List<long> GetLinked(long id)
        {
            var conditions = new List<string>();
            
            // The subquery gets the MessageId of message id. The outer query returns every row
            // with that MessageId, including id itself. The result is empty when the message does
            // not exist or its MessageId is NULL.
            conditions.Add($"em.[MessageId] IN (SELECT em2.[MessageId] FROM [dbo].[EmailMessages] em2 WITH(nolock) WHERE em2.[Id]={id} AND em2.[MessageId] IS NOT NULL)");
            
            var sqlSelect = "SELECT em.[Id] FROM [dbo].[EmailMessages] em WITH(nolock) ";
            var sql = $"{sqlSelect} {SqlHelper.GetWhere(conditions," AND ")}";
            using (var db = GetConnection())
            {
                return db.Query<long>(sql).ToList();
            }
        }
        
        public EmailMessageAttachment GetEmailMessageAttachments(string hash)
        {
            // Returns the first attachment with that hash, or null. Attachment Save keeps hashes
            // unique for the rows it inserts.
            var sql = _selectAttachments + " WHERE [Hash]=@hash";
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageAttachment>(sql,new{hash}).ToList().FirstOrDefault();
            }
        }
        
        public List<EmailMessageAttachment> GetEmailMessageAttachments(List<long> messageIds)
        {
            // An empty list returns early, since it would produce "IN ()".
            if (!messageIds.Any())
            {
                return new List<EmailMessageAttachment>(0);
            }
            var sql = _selectAttachments + " WHERE [MessageId] IN ("+string.Join(",",messageIds)+")";
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageAttachment>(sql).ToList();
            }
        }
        
        public List<string> GetExists(long folderId, List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<string>(0);
            }
            // Returns, as strings, the Uids from ids that already exist in the folder, so the
            // caller can tell which ones are new.
            var idsString = string.Join(",",ids.Select(x=>string.Format("'{0}'",x)));
            var sqlSelect = $"SELECT [Uid] FROM [dbo].[EmailMessages] em WITH(nolock) WHERE [FolderId]={folderId} AND [Uid] IN ({idsString}) ";
            
            using (var db = GetConnection())
            {
                return db.Query<string>(sqlSelect).ToList().ToList();
            }
        }
         
        public List<EmailMessage> Get(GetEmailMessageRequest request)
        {
            DynamicParameters p;
            var conditions = GetCondition(request, out p);
            
            // [Date] is the default sort key when SortOrderField is null or not listed below. "id"
            // and "timestamp" also sort by Date.
            var orderBy = "[Date]";
            var order = request.SortOrder==SortMode.Asc ? "ASC":"DESC";
            var sortOrderField = request.SortOrderField?.ToLower();
            switch (sortOrderField)
            {
                case "subject":
                    // The direction word is placed after the last column only, so with "subject"
                    // and DESC the subjects sort ascending and only Date within each subject is
                    // descending.
                    orderBy = "[Subject],[Date]";
                    break;
                case "from":
                    orderBy = "[From],[Date]";
                    break;
                case "id":
                case "timestamp":
                case "date":
                    orderBy = "[Date]";
                    break;
                case "wasread":
                    orderBy = "[WasRead],[Date]";
                    break;
            }

            var start = string.Empty;
            var end = string.Empty;
            // The first page uses TOP inside the SELECT. Later pages append OFFSET/FETCH, which
            // SQL Server accepts only after an ORDER BY. With Offset 40 and Size 20 the query
            // returns rows 41 to 60 of the sorted result.
            if (request.Offset == 0)
            {
                start = " TOP ("+request.Size +")";
            }
            else
            {
                end += string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", request.Offset, request.Size);
            }
            var sqlSelect = string.Format(_select, start);
            
            var sql = $"{sqlSelect} {SqlHelper.GetWhere(conditions, " AND ")} ORDER BY {orderBy} { order} {end}";
            
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql,p).ToList().Select(x=>x.MapTo()).ToList();
            }
        }
		
        /// <summary>
        /// Each filter adds one fragment to the list and, when it carries a value, one named
        /// parameter. Callers join the fragments with AND. The same parameter names are used on
        /// every call, so each filter can appear only once.
        /// </summary>
        static List<string> GetCondition(GetEmailMessageRequest request, out DynamicParameters p)
        {
            var conditions = new List<string>();
            p = new DynamicParameters();
            
            if (request.User!=null)
            {
                p.Add("@userId", request.User.Id);
                conditions.Add("em.[OwnerId]=@userId");
            }
            
            // A positive FolderId wins; the SearchContext folder list is used only when FolderId
            // is missing or not positive.
            if (request.FolderId.HasValue && request.FolderId.Value > 0)
            {
                p.Add("@folderId", request.FolderId);
                conditions.Add("em.[FolderId]=@folderId");
            }
            else
            {
                var folders= request.SearchContext?.FolderIds;
                
                if (folders.FastAny())
                {
                    // The folder ids from the search context are joined into an IN list, e.g. [2,
                    // 5] becomes "2,5".
                    var foldersString = string.Join(",",folders);
                    conditions.Add("em.[FolderId] IN ("+foldersString+")");   
                }
            }
            
            if (request.Ids.FastAny())
            {
                var idsString = string.Join(",",request.Ids.Select(x=>x));
                string condition = "em.[Id] IN ("+idsString+")";
                conditions.Add(condition);
            }
            
            if (request.ExternalIds.FastAny())
            {
                // External ids are quoted the same way as in GetByExternalId, e.g. "'5','6'".
                var idsString = string.Join(",",request.ExternalIds.Select(x=>string.Format("'{0}'",x)));
                string condition = "em.[Uid] IN ("+idsString+")";
                conditions.Add(condition);
            }
            
            var ctx = request.SearchContext;
            if (ctx != null)
            {
                if (ctx.Labels.FastAny())
                {
                    // Only the first label is used. It is matched against each entry of the
                    // semicolon-separated Labels column.
                    p.Add("@likeLabel", $"%;{ctx.Labels.FirstOrDefault()};%");
                    // For label 9 the pattern is "%;9;%". A stored value "4;9" becomes ";4;9;" and
                    // matches, while "4;19" becomes ";4;19;" and does not.
                    conditions.Add($"(';' + em.[Labels] + ';' LIKE @likeLabel)");
                }
                
                if (!string.IsNullOrEmpty(ctx.To))
                {
                    // Each text filter is a substring match: the value is wrapped in % and passed
                    // as a parameter.
                    p.Add("@likeTo", "%" + ctx.To + "%");
                    conditions.Add($"(em.[To] LIKE @likeTo)");
                }

                if (!string.IsNullOrEmpty(ctx.From))
                {
                    p.Add("@likeFrom", "%" + ctx.From + "%");
                    conditions.Add("(em.[From] LIKE @likeFrom)");
                }

                if (!string.IsNullOrEmpty(ctx.Body))
                {
                    p.Add("@likeBody", "%" + ctx.Body + "%");
                    // The Body filter searches only the HtmlBody column, not Body.
                    conditions.Add($"(em.[HtmlBody] LIKE @likeBody)");
                }

                if (!string.IsNullOrEmpty(ctx.Subject))
                {
                    p.Add("@likeSubject", "%" + ctx.Subject + "%");
                    conditions.Add($"(em.[Subject] LIKE @likeSubject)");
                }

                if (!string.IsNullOrEmpty(ctx.Query))
                {
                    p.Add("@likeQuery", "%" + ctx.Query + "%");
                    // The general query matches Subject, HtmlBody, From, To or Cc. Bcc is not
                    // searched.
                    conditions.Add($"(em.[Subject] LIKE @likeQuery OR em.[HtmlBody] LIKE @likeQuery OR em.[From] LIKE @likeQuery OR em.[To] LIKE @likeQuery  OR em.[Cc] LIKE @likeQuery)");
                }

                if (ctx.StartDate.HasValue)
                {
                    p.Add("@startDate", ctx.StartDate);
                    // Start is inclusive and end is exclusive, so the date range is [StartDate,
                    // EndDate).
                    conditions.Add($"em.[Date]>=@startDate");
                }

                if (ctx.EndDate.HasValue)
                {
                    p.Add("@endDate", ctx.EndDate);
                    conditions.Add($"em.[Date]<@endDate");
                }

                if (ctx.HasAttachments.HasValue)
                {
                    p.Add("@HasAttachments", ctx.HasAttachments);
                    conditions.Add($"em.[HasAttachments]=@HasAttachments");
                }

                if (ctx.WasRead.HasValue)
                {
                    p.Add("@WasRead", ctx.WasRead);
                    conditions.Add($"em.[WasRead]=@WasRead");
                }

                if (ctx.Size != null)
                {
                    // The comparison operator text comes from GetConditionSing on CompareType. The
                    // size value is written straight into the fragment.
                    var sing = ctx.CompareType.GetConditionSing();
                    conditions.Add($"em.[Size]{sing}{ctx.Size}");
                }
            }
            
            // By default only top-level messages (ParentId NULL) are returned; IncludeChildren
            // also lets child messages through.
            if(!request.IncludeChildren)
            {
                conditions.Add("em.[ParentId] is null");
            }
            return conditions;
        }

        public int GetCount(GetEmailMessageRequest request)
        {
            DynamicParameters p;
            var conditions = GetCondition(request, out p);
            
            // Counts all rows matching the shared filters, with no paging.
            var sql = $"SELECT count(*) FROM [dbo].[EmailMessages] em WITH(nolock) " + SqlHelper.GetWhere(conditions, " AND ");
            
            using (var db = GetConnection())
            {
                return db.ExecuteScalar<int>(sql,p);
            }
        }
        
        public int GetUnreadCount(GetEmailMessageRequest request)
        {
            DynamicParameters p;
            var conditions = GetCondition(request, out p);
            // Adds an unread filter on top of the request's own filters. If the request also asks
            // for WasRead = true, the count is 0.
            conditions.Add("[WasRead]=0");
            var sql = $"SELECT count(*) FROM [dbo].[EmailMessages] em WITH(nolock) " + SqlHelper.GetWhere(conditions, " AND ");
            
            using (var db = GetConnection())
            {
                return db.ExecuteScalar<int>(sql,p);
            }
        }
        
        public List<Counters> GetsCounters(GetEmailMessageRequest request)
        {
            DynamicParameters p;
            var conditions = GetCondition(request, out p);
            // The self-join matches a message with itself only when it is unread. count(em2.[Id])
            // skips the NULLs from unmatched rows, so it counts unread messages. For a folder with
            // 10 matching messages of which 3 are unread, the row is Id = folder, TotalCount 10,
            // UnreadCount 3. Folders with no matching messages get no row.
            var sql = $"SELECT em.[FolderId] as [Id],count(em.[Id]) as [TotalCount],count(em2.[Id]) as [UnreadCount] " +
                                          " FROM [dbo].[EmailMessages] em WITH(nolock) " +
                                          " LEFT JOIN [dbo].[EmailMessages] em2 WITH(nolock) ON em2.[Id]=em.[Id] AND em2.WasRead=0 " + SqlHelper.GetWhere(conditions, " AND ") +
                                          " GROUP BY em.[FolderId]";
            using (var db = GetConnection())
            {
                return db.Query<Counters>(sql, p).ToList();
            }
        }

        public List<EmailMessage> GetChildren(long id, long userId)
        {
            var sqlSelect = string.Format(_select, "");

            // Returns only direct children of one message for that owner, newest first.
            var sql = $"{sqlSelect} WHERE [ParentId]={id} AND [OwnerId]={userId}" +
                      " ORDER BY" +
                      " em.[Date] DESC";

            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql).ToList().Select(x=>x.MapTo()).ToList();
            }
        }

        public List<EmailMessage> GetChildren(List<long> ids, long userId)
        {
            if (!ids.FastAny())
            {
                return new List<EmailMessage>();
            }
            var sqlSelect = string.Format(_select, "");

            // No ORDER BY here, so children of the different parents come back in server order.
            var sql = $"{sqlSelect} WHERE [ParentId] IN ({String.Join(",",ids)}) AND [OwnerId]={userId}";
            using (var db = GetConnection())
            {
                return db.Query<EmailMessageData>(sql).ToList().Select(x=>x.MapTo()).ToList();
            }
        }
		
		public long GetMaxUid(long folderId)
		{
			using var connection = GetConnection();
			// MAX over an empty folder is NULL, which Dapper returns as 0, so an empty folder
			// reports 0.
			return connection.ExecuteScalar<int>(@"SELECT Max([Uid]) FROM dbo.[EmailMessages] WHERE [FolderId] = @folderId", new {folderId});
		}
		
		public void Update(List<ShortEmailMessage> items)
		{
			using var connection = GetConnection();
			// Dapper runs the statement once for each item in the list. Only Important and WasRead
			// change, and the rows are matched by Id alone.
			connection.Execute("UPDATE dbo.[EmailMessages] SET [Important] = @Important, [WasRead] = @WasRead WHERE [Id] = @Id", items);
		}
    }
}
