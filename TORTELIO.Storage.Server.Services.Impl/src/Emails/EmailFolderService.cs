/*
 * Keeps the stored mail-folder records of each user mailbox in step with the IMAP server, and runs
 * folder work such as rename, move, create, search and arbitrary actions over MailKit connections.
 * Each stored folder is tied to its server folder by an external id, which is an MD5 hash of the
 * mailbox id and the server folder's full name. Finding a server folder therefore lists all server
 * folders and compares recomputed hashes. Most operations open a fresh client, find the server
 * folder, run the work, close the folder and dispose the client. Reconciliation adds records for
 * new server folders, links parents and deletes records whose server folder is gone, and it is
 * throttled per mailbox through a lock-guarded memory cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using MimeKit;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Files;
using EmailFolder = TORTELIO.Storage.Server.Contracts.Entities.Email.EmailFolder;
using DateTime = System.DateTime;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    public sealed class EmailFolderService: IEmailFolderService
    {
        readonly IUserEmailRepository _userEmailRepository;


        readonly ISecuritySettings _securitySettings;
        readonly ICsCryptoStorageService _cryptoStorageService;
        readonly ISingleRmqBus _singleRmqBus;
        readonly IFileService _fileService;
        readonly IEmailFolderRepository _emailFolderRepository;
        readonly IEmailMessageRepository _emailMessageRepository;
        readonly IUserEmailSettingsRepository _userEmailSettingsRepository;
        readonly ILocalLogger _localLogger;
        readonly ISystemClock _clock;
        /// <summary>
        /// Folder lists keyed by mailbox (user email) id. GetByUserId fills an entry only when its
        /// list is non-empty. GetSpecialFolder also fills entries and appends a newly created
        /// Outbox record to the cached list.
        /// </summary>
        readonly ICache<long, List<EmailFolder>> _cacheFoldersByEmailId = new Cache<long, List<EmailFolder>>(60);
        /// <summary>
        /// Top-level folder trees keyed by user id. Rename and GetFoldersTree write them and
        /// UpdateStatus reads them. CreateLocal, MoveFolder and Clear empty the whole cache, not
        /// just one user's entry.
        /// </summary>
        readonly ICache<long, List<EmailFolder>> _cacheFolders = new Cache<long, List<EmailFolder>>(10);
        /// <summary>
        /// Refresh throttle: an entry under a mailbox id means a refresh of that mailbox is running
        /// or has just finished. The cache object also serves as the lock that makes the check and
        /// the set atomic.
        /// </summary>
        readonly MemoryCache _mailBoxesLocks = new MemoryCache(new MemoryCacheOptions());


        public EmailFolderService(IUserEmailRepository userEmailRepository, ISecuritySettings securitySettings,  IUserEmailSettingsRepository userEmailSettingsRepository, ICsCryptoStorageService cryptoStorageService, ISingleRmqBus singleRmqBus, IFileService fileService, IEmailFolderRepository emailFolderRepository, IEmailMessageRepository emailMessageRepository, ILocalLogger localLogger, ISystemClock clock)
        {
            // Registers the code-page encodings that .NET Core does not include by default, so
            // mail in legacy charsets can be decoded.
            Encoding.RegisterProvider (CodePagesEncodingProvider.Instance);
            _userEmailRepository = userEmailRepository;

            _securitySettings = securitySettings;
            _userEmailSettingsRepository = userEmailSettingsRepository;
            _cryptoStorageService = cryptoStorageService;
            _singleRmqBus = singleRmqBus;
            _fileService = fileService;
            _emailFolderRepository = emailFolderRepository;
            _emailMessageRepository = emailMessageRepository;
            _localLogger = localLogger;
            _clock = clock;
        }


        /// <summary>
        /// Renames a folder on the server within its current parent and brings the stored records
        /// in line. CheckRights throws NotFound or Unacceptable before any server call.
        /// </summary>
        public List<EmailFolder> Rename(long folderId, string name, User user)
        {
            var folder = CheckRights(folderId, user);

            // Run finds the server folder by the stored, still old, external id, so the rename has
            // to happen inside this callback, before that id is replaced.
            Run(delegate(IMailFolder imapFolder, UserEmail userEmail)
            {
                imapFolder.Open(FolderAccess.ReadWrite);

                imapFolder.Rename(imapFolder.ParentFolder, name);
                folder.Name = name;

                // The external id hashes the full name, so a rename changes it. Without this line
                // the record would no longer match its server folder, and the next refresh would
                // delete it and add a new one.
                folder.ExternalId = GetExternalId(userEmail.Id, imapFolder);
                // Child records still hold external ids built from the old path. Removing them
                // lets the refresh below recreate them with the new path. Their ParentId then
                // points at the renamed folder, which the refresh finds under its new id.
                RenameChildren(folderId);

                _emailFolderRepository.Save(folder);
            }, user, folder);

            var userEmail = GetUserEmail(user, folder);

            // Calls the internal refresh directly, skipping the throttle check in
            // RefreshMailBoxFolders, so the children are rebuilt at once even if a refresh ran
            // seconds ago.
            RefreshMailBoxInternal(user, userEmail, null);
            var folders = GetFoldersTree(user);

            _cacheFolders[user.Id] = folders;

            return folders;
        }


        /// <summary>
        /// Removes the whole stored subtree below folderId, depth first: each child record is
        /// deleted and then its own children are visited. Only folder records are removed here;
        /// messages are removed only by Delete.
        /// </summary>
        void RenameChildren(long folderId)
        {
            var children = _emailFolderRepository.GetChildren(folderId);
            foreach(var child in children)
            {
                _emailFolderRepository.Delete(child.Id);
                RenameChildren(child.Id);
            }
        }




        /// <summary>
        /// Fills request.Ids with the local ids of messages that match the search in every listed
        /// folder the user owns. It runs one IMAP search per folder, each over its own connection.
        /// Returns false when the context holds no search terms.
        /// </summary>
        bool SearchImap(GetEmailMessageRequest request, SearchEmailContext searchContext, User user)
        {
            
            // Replaces any ids the caller set, so the result holds only matches from this search.
            request.Ids = new List<long>();
            foreach(var folderId in searchContext.FolderIds)
            {
                var folder = GetEmailFolderTry(folderId, request.User);
                // Ids that are not among the user's own folders are skipped silently rather than
                // failing the search.
                if (folder == null)
                    continue;

                var userEmail = GetUserEmail(user, folder);

                using(var client = GetClient(userEmail))
                {

                    var imapFolder = GetIMailFolder(client, userEmail, folder.ExternalId );
                    // A record whose server folder no longer exists is skipped as well.
                    if (imapFolder == null)
                        continue;

                    imapFolder.Open(FolderAccess.ReadOnly);

                    SearchQuery searchQuery = null;
                    if (!string.IsNullOrEmpty(searchContext.Query))
                    {
                        // A free-text query matches if any of subject, sender, recipients or body
                        // contains it. For example, "report" finds a message that has the word in
                        // its subject alone.
                        searchQuery = SearchQuery.SubjectContains(searchContext.Query)
                            .Or(SearchQuery.FromContains(searchContext.Query))
                            .Or(SearchQuery.ToContains(searchContext.Query))
                            .Or(SearchQuery.BodyContains(searchContext.Query))
                        ;
                    }
                    else
                    {
                        // Without a free-text query the separate fields are combined with AND. For
                        // example, Subject "report" and To "sales" match only messages that
                        // satisfy both.
                        if (!string.IsNullOrEmpty(searchContext.Body))
                            searchQuery = AddContext(searchQuery, SearchQuery.BodyContains(searchContext.Body));
                        if (!string.IsNullOrEmpty(searchContext.Subject))
                            searchQuery = AddContext(searchQuery, SearchQuery.SubjectContains(searchContext.Subject));
                        if (!string.IsNullOrEmpty(searchContext.From))
                            searchQuery = AddContext(searchQuery, SearchQuery.FromContains(searchContext.From));
                        if (!string.IsNullOrEmpty(searchContext.To))
                            searchQuery = AddContext(searchQuery, SearchQuery.ToContains(searchContext.To));
                    }

                    // The query does not depend on the folder, so this exit happens at the first
                    // folder reached, before any ids are added. The using block still disposes the
                    // client.
                    if (searchQuery == null)
                        return false;

                    // Server UIDs are matched to stored messages by external id within this
                    // folder. Server hits that have no stored message are dropped.
                    var uids = imapFolder.Search(SearchOptions.All,  searchQuery).UniqueIds.Select(x=>(long)x.Id).ToList();
                    var messages = _emailMessageRepository.GetByExternalId(folderId, uids);


                    request.Ids.AddRange(messages.Select(x=>x.Id));

                }

            }
            return true;
        }

        /// <summary>
        /// Folds another term into the query with AND. The first term becomes the query itself,
        /// because there is nothing yet to combine it with.
        /// </summary>
        private static SearchQuery AddContext(SearchQuery binarySearchQuery, TextSearchQuery textSearchQuery)
        {
            if (binarySearchQuery == null)
            {
                binarySearchQuery = textSearchQuery;
            }
            else
            {
                binarySearchQuery = binarySearchQuery.And(textSearchQuery);
            }

            return binarySearchQuery;
        }

        /// <summary>
        /// Returns the folders of one mailbox, cached per mailbox id. An empty result is never
        /// cached, so a mailbox without folders goes to the repository on every call.
        /// </summary>
        public List<EmailFolder> GetByUserId(long userId, long userEmailId)
        {
            var result = _cacheFoldersByEmailId[userEmailId];
            if (result.FastAny()) 
                return result;
            
            result = _emailFolderRepository.GetByUserId(userId).Where(x => x.UserEmailId == userEmailId).ToList();
            if (result.FastAny())
                _cacheFoldersByEmailId[userEmailId] = result;



            return result;
        }


        /// <summary>
        /// Refreshes every mailbox of the user in turn. When the user has none, it only logs an
        /// error and returns without throwing.
        /// </summary>
        public void RefreshFolders(User user)
        {
            var userEmails = _userEmailRepository.GetByUserId(user.Id);
            if (userEmails.Count == 0)
            {
                _localLogger.Error($"Email client not found for UserId:{user.Id}");
            }

            foreach (var userEmail in userEmails)
            {
                RefreshMailBoxFolders(user, userEmail, null);
            }
        }


        /// <summary>
        /// Refreshes one mailbox unless an entry for it exists, in which case the call returns at
        /// once. The five-minute entry marks the refresh as running, and the finally block of
        /// RefreshMailBoxInternal shortens it to thirty seconds. Repeat calls within thirty seconds
        /// of a finished refresh are ignored, and a refresh that never finishes blocks others for
        /// at most five minutes.
        /// </summary>
        public void RefreshMailBoxFolders(User user, UserEmail email, ImapClient imapClient)
        {
            lock (_mailBoxesLocks)
            {
                if (_mailBoxesLocks.TryGetValue(email.Id, out var mailBoxRefresh))
                {
                    return;
                }

                // Set inside the same lock as the check, so two threads cannot both get past it.
                _mailBoxesLocks.Set(email.Id, email.Email, TimeSpan.FromMinutes(5));
            }

            RefreshMailBoxInternal(user, email, imapClient);
        }

        /// <summary>
        /// Reconciles the stored folders of one mailbox with the server in three passes: add or
        /// link every existing server folder, strike every server folder from the stored set, then
        /// delete what remains. A client passed in is used and left open. Otherwise a client is
        /// created here and disposed in finally.
        /// </summary>
        private void RefreshMailBoxInternal(User user, UserEmail email, ImapClient imapClient)
        {
            ImapClient ownClient = null;
            try 
            {


                if (imapClient == null)
                    imapClient = ownClient = GetClient(email);

                // GetClient returns null instead of throwing when the account has no password or
                // no IMAP port, and the refresh then only logs.
                if (imapClient == null)
                {
                    _localLogger.Error( $"Imap Client can not connect {email.Id}; UserId:{user.Id};Email:{user.Email}");
                    return;
                }

                var allFolders = GetAllFolders(imapClient);

                _localLogger.Info($"Try get imap folders for userId:{user.Id};{user.Email}; ImapFolderCount:{allFolders.Count}");
                // GetEmailFolders throws ApiException when the user has no mailbox. Its renaming
                // of special folders also applies to these objects.
                var folders = GetEmailFolders(user).Values.Where(x => x.UserEmailId == email.Id ).ToList();

                // Stored folders keyed by external id. Records without one, such as a locally
                // created Outbox, are left out and so are never deleted here. When two records
                // share an id, the first wins and the others are left alone.
                var dbFolders = new Dictionary<string, EmailFolder> (folders.Count);
                foreach(var folder in folders)
                {
                    if (string.IsNullOrEmpty(folder.ExternalId) || dbFolders.ContainsKey(folder.ExternalId))
                        continue;
                    dbFolders[folder.ExternalId] = folder;
                }


                foreach (var folder in allFolders)
                {
                    _localLogger.Info($"Imap folder for {user.Email}; name:{folder.Name};Attributes:{folder.Attributes};folder.Id:{folder.Id}");
                    // Folders flagged NonExistent are only placeholders in the hierarchy, so no
                    // record is created for them.
                    if (!folder.Attributes.HasFlag(FolderAttributes.NonExistent ) )
                         AddOrUpdate(email, folder, dbFolders);
                }

                // This pass also covers NonExistent folders, so a stored record that matches a
                // placeholder is kept as well.
                foreach (var folder in allFolders)
                {
                    var externalId = GetExternalId(email.Id, folder);
                    if (dbFolders.ContainsKey(externalId))
                        dbFolders.Remove(externalId);
                }


                // Every folder left here has no server folder any more. Delete also removes its
                // messages and their attachment files.
                foreach (var dbFolder in dbFolders.Values)
                {
                    _localLogger.Info($"Remove Imap folder for {user.Email}; name:{dbFolder.Name};{dbFolder.Id}");

                    Delete(dbFolder);
                }


            }
            finally
            {
                ownClient?.Dispose();
                lock (_mailBoxesLocks)
                {
                    // Runs even when the refresh threw. It shortens the throttle to thirty seconds
                    // so a failed refresh can be retried soon.
                    _mailBoxesLocks.Set(email.Id, email.Email, TimeSpan.FromSeconds(30));
                }
                
            }
        }

        /// <summary>
        /// Deletes a folder record together with its messages and their attachment files. The file
        /// ids must be read before the message rows are deleted, because they are found through
        /// those rows.
        /// </summary>
        public void Delete(EmailFolder folder)
        {
            // A size of 10,000,000 serves as a page size large enough to fetch all message ids of
            // the folder in one request.
            var ids = _emailMessageRepository.GetIds(new GetEmailMessageRequest(){FolderId = folder.Id, Size = 10000000});
            if (ids.FastAny())
            {
                var fileIds = _emailMessageRepository.GetEmailMessageAttachments(ids).Where(a => a.FileId.HasValue).Select(x => x.FileId.Value).ToList();
                if (fileIds.Any())
                {
                    _fileService.Delete(fileIds, true);
                }
                _emailMessageRepository.Delete(ids);
            }
            
            _emailFolderRepository.Delete(folder.Id);
        }


        /// <summary>
        /// Maps server special-use attributes to a folder type by fixed precedence. A folder
        /// flagged both Important and Trash becomes Favorite, and one flagged both Sent and Inbox
        /// becomes Sent. With no known flag the result is Custom.
        /// </summary>
        static EmailFolderType MapFolderType(FolderAttributes att, string folderName)
        {
            if (att.HasFlag(FolderAttributes.Important))
                return EmailFolderType.Favorite;
            
            if (att.HasFlag(FolderAttributes.Trash))
                return EmailFolderType.Trash;

            if (att.HasFlag(FolderAttributes.Junk))
                return EmailFolderType.Junk;

            if (att.HasFlag(FolderAttributes.Sent))
                return EmailFolderType.Sent;

            if (att.HasFlag(FolderAttributes.Inbox))
                return EmailFolderType.Inbox;

            if (att.HasFlag(FolderAttributes.Drafts))
                return EmailFolderType.Drafts;

            if (att.HasFlag(FolderAttributes.Archive))
                return EmailFolderType.Archive;

            return EmailFolderType.Custom;

        }

        /// <summary>
        /// Builds an unsaved record from a server folder. Name gets the short name, Description the
        /// full path and OwnerId the mailbox's user. ParentId is left for the caller to set.
        /// </summary>
        EmailFolder MapEmailFolder(UserEmail userEmail, IMailFolder folder)
        {
            var name = folder.Name;
          
            var result =  new EmailFolder
            {
                Name = name, 
                Description = folder.FullName,
                OwnerId = userEmail.UserId, 
                ExternalId = GetExternalId(userEmail.Id, folder),
                UserEmailId = userEmail.Id

            };
            
            result.Type = MapFolderType(folder.Attributes, name);

            _localLogger.Info($"Export imap Folder: Attributes:{folder.Attributes};Result Type:{result.Type};Name:{name};{userEmail.Email}");
                    
            return result;
        }


        /// <summary>
        /// Creates a message folder named name under toplevel on the server first, then stores a
        /// matching record. If a record with the same external id already exists, that record is
        /// returned instead. An empty name throws BadRequest before the server is contacted.
        /// </summary>
        EmailFolder CreateLocal(string name, UserEmail email, IMailFolder toplevel, long? parentId)
        {
            if (string.IsNullOrEmpty(name))
                throw new ApiException(ApiStatusCode.BadRequest, "parameter name can not be null or empty");
            
            var imapFolder = toplevel.Create(name, true);
            var folder = MapEmailFolder(email, imapFolder);
            folder.ParentId = parentId;

            var existing = _emailFolderRepository.GetByExternalId(folder.ExternalId);
            // Cleared in both branches, whether or not a new record is saved.
            _cacheFolders.Clear();
            if (existing == null)
            {
                _emailFolderRepository.Save(folder);
                return folder;
            }
            return existing;
        }

        static string GetExternalId(long emailId, IMailFolder folder)
        {
            var folderFullName = folder.FullName;
            return GetExternalId(emailId, folderFullName);

        }

        /// <summary>
        /// For example, mailbox 7 and full name INBOX/Work hash the text "7_INBOX/Work". The same
        /// path in mailbox 8 gives a different id, and any rename or move gives a new one.
        /// </summary>
        static string GetExternalId(long emailId, string folderFullName)
        {
            return CommonStringExtensions.ComputeMd5String($"{emailId}_{folderFullName}");
        }


        /// <summary>
        /// Returns the record for a server folder, creating it when its external id is not in
        /// dbFolders. Parents are handled first by recursion, so the parent's Id exists when
        /// ParentId is set. Each created record is added to dbFolders, so a parent shared by
        /// several children is saved only once. A folder with an empty name yields null.
        /// </summary>
        EmailFolder AddOrUpdate(UserEmail email, IMailFolder folder, Dictionary<string, EmailFolder> dbFolders)
        {

            if (string.IsNullOrEmpty(folder.Name))
                return null;


            var externalId = GetExternalId(email.Id, folder);

            if (!dbFolders.ContainsKey(externalId))
            {
                var result = MapEmailFolder(email, folder);
                
                // A parent flagged NonExistent gets no record, so the child is stored at the top
                // level.
                if (folder.ParentFolder  != null)
                {

                    if (folder.ParentFolder.Attributes.HasFlag(FolderAttributes.NonExistent))
                    {
                        _localLogger.Info($"Parent folder does not exist child:{folder.FullName};Parent:{folder.ParentFolder}");
                    }
                    else
                    {
                        var parentFolder = AddOrUpdate(email, folder.ParentFolder, dbFolders);
                        // The recursion ends at a folder with no parent or with an empty name. An
                        // empty name yields null, and ParentId then stays null.
                        result.ParentId = parentFolder?.Id;
                    }
                }
                _emailFolderRepository.Save(result);
                dbFolders[externalId] = result;
                return result;
            }
            
            var dbFolder = dbFolders[externalId];
            // An existing record is only ever given a missing parent link. Its name, its type and
            // any ParentId it already has are not updated here.
            if ( folder.ParentFolder != null && (dbFolder.ParentId == null) && !folder.ParentFolder.Attributes.HasFlag(FolderAttributes.NonExistent) )
            {
                var parentFolder = AddOrUpdate(email, folder.ParentFolder, dbFolders);
                dbFolder.ParentId = parentFolder?.Id;

                _emailFolderRepository.Save(dbFolder);
            }


            return dbFolder;


        }
        /// <summary>
        /// Returns the user's folders as top-level folders with Children filled in, and caches the
        /// result per user. When no folders are stored it refreshes synchronously first. Otherwise
        /// it returns the stored state at once and queues a refresh through the message bus.
        /// </summary>
        public List<EmailFolder> GetFoldersTree(User user)
        {

            var emailFolders = GetEmailFolders(user);
            if (emailFolders.Count == 0)
            {
                RefreshFolders(user);

                emailFolders = GetEmailFolders(user);
            }
            else
            {
                // Publishing runs on a thread-pool task, so the caller does not wait on the bus.
                Task.Factory.StartNew(()=>
                {
                    _singleRmqBus.Publish(new RefreshEmailFoldersMessage { User = user });
                });
            }

            foreach (var folder in emailFolders.Values)
            {
                if (folder.ParentId == null) 
                    continue;

                if (emailFolders.ContainsKey(folder.ParentId.Value))
                {
                    emailFolders[folder.ParentId.Value].Children.Add(folder);
                }
                else
                {
                    // A folder whose parent is not among the user's folders is moved to the top
                    // level in memory, so it still appears in the tree.
                    folder.ParentId = null;
                }

            }


            // Sorting uses the text "Type_Name", so the order follows the alphabetical order of
            // the enum member names. For example, "Archive_archive" comes before "Custom_Work",
            // which comes before "Inbox_INBOX". Children keep dictionary order.
            var result = emailFolders.Values.Where(p => p.ParentId == null).OrderBy(x => $"{x.Type}_{x.Name}").ToList();

            _cacheFolders[user.Id] = result;
            return result;
        }

        /// <summary>
        /// Throws NotFound with the NotFoundImapFolder code when the id is not among the user's
        /// folders.
        /// </summary>
        public EmailFolder GetEmailFolder(long id, User user)
        {
            var folder = GetEmailFolderTry(id, user );
            if (folder != null)  return folder;


            throw new ApiException(ApiStatusCode.NotFound, ErrorCodes.EmailErrors.NotFoundImapFolder, $"Folder not found {id}; userId:{user.Id}");
        }
        
        /// <summary>
        /// Looks the id up only among folders the user owns, so another user's folder id yields
        /// null.
        /// </summary>
        EmailFolder GetEmailFolderTry(long id, User user )
        {
            var folders = GetEmailFolders(user);
            if(folders.ContainsKey(id))
            {
                return folders[id];
            }

            return null;
        }
        
        public void Clear(User user)
        {
            _cacheFolders.Clear();
        }


        /// <summary>
        /// Checks ownership against the repository: NotFound when the record is missing,
        /// Unacceptable when another user owns it. Returns the record as stored, without the
        /// renaming done by GetEmailFolders.
        /// </summary>
        public EmailFolder CheckRights(long folderId, User user)
        {
            var folder = _emailFolderRepository.Get(folderId);
            if(folder == null)
                throw new ApiException(ApiStatusCode.NotFound,$"Folder not found {folderId}");

            if(user.Id != folder.OwnerId)
                throw new ApiException(ApiStatusCode.Unacceptable, $"User {user.Id} does not have access rights to email folder {folderId}");

            return folder;
        }


        public void UpdateStatus(long folderId, EmailFolderStatus status, User user)
        {
            CheckRights(folderId, user);
            _emailFolderRepository.UpdateStatus(folderId, status);

            // Updates the cached tree so it shows the new status without a reload. The cached list
            // holds only top-level folders, so the cached copy of a nested folder keeps its old
            // status.
            var folder = _cacheFolders[user.Id]?.FirstOrDefault(x => x.Id == folderId);
            if (folder != null)
            {
                folder.Status = status;
            }
            
        }


        public List<EmailFolder> GetEmailFolders(EmailFolderType type, User user)
        {
            var folders = GetEmailFolders(user);
            return folders.Values.Where(x => x.Type == type).ToList();
        }

        /// <summary>
        /// Returns every descendant of parentId among the user's folders. Top-level folders are
        /// filtered out first, since they cannot be anyone's child.
        /// </summary>
        public List<EmailFolder> GetChildrenFolders(long parentId, User user)
        {
            var folders = _emailFolderRepository.GetByUserId(user.Id).Where(x => x.ParentId != null).ToList();

            return FillChildren(parentId, folders);
        }

        /// <summary>
        /// Works depth first and puts each folder after all of its own descendants. For example,
        /// parent 1 with child 2, whose child is 3, gives [3, 2].
        /// </summary>
        static List<EmailFolder> FillChildren(long parentId, List<EmailFolder> folders)
        {
            var result = new List<EmailFolder>();
            foreach (var folder in folders)
            {
                if (folder.ParentId == parentId )
                {
                    result.AddRange(FillChildren(folder.Id, folders));
                    result.Add(folder);
                }
            }

            return result;
        }

        
        /// <summary>
        /// Loads all of the user's folder records keyed by id, after checking that the user has at
        /// least one mailbox; otherwise it throws ApiException with the setup error code. Special
        /// folders get a fixed lower-case name whatever the server calls them: Trash becomes
        /// "trash" and Drafts becomes "drafts". Inbox, Outbox and Custom keep their names. The
        /// change is made only in memory, but any of these objects that is later saved keeps it.
        /// </summary>
        public Dictionary<long, EmailFolder> GetEmailFolders(User user)
        {
            var userEmails = _userEmailRepository.GetByUserId(user.Id);
            if (!userEmails.Any())
            {
                throw new ApiException(ApiStatusCode.Unacceptable, ErrorCodes.SettingsErrors.SetupEmailSshIntegration,$"Please setup integration with email server {user.Id};{user.Email}");
            }


            var dbFolders = _emailFolderRepository.GetByUserId(user.Id).ToDictionary(x=>x.Id, x=>x);

            foreach (var value in dbFolders.Values)
            {
                
                switch (value.Type)
                {
                    case EmailFolderType.Junk:
                    case EmailFolderType.Trash:
                    case EmailFolderType.Sent:
                    case EmailFolderType.All:
                    case EmailFolderType.Favorite:
                    case EmailFolderType.Archive:
                        value.Name = value.Type.ToString().ToLowerInvariant();
                        break;
                    case EmailFolderType.Drafts:
                        value.Name = "drafts";
                        break;
                }
            }

            return dbFolders;
        }
        
        /// <summary>
        /// Resolves the folder id within the user's folders, throwing NotFound otherwise, and runs
        /// the action on the matching server folder.
        /// </summary>
        public void Run(Action<IMailFolder> action, User user, long folderId)
        {
            var folder = GetEmailFolder(folderId, user);
            Run(action, user, folder);
        }
        
        /// <summary>
        /// The mailbox is looked up only among the user's own, so a folder of another user's
        /// mailbox yields null.
        /// </summary>
        public UserEmail GetUserEmail(User user, EmailFolder folder)
        {
            if (folder == null)
                throw new InvalidOperationException($"Email Folder can not be null {user.Id}");

            var userEmailId = folder.UserEmailId;
            return GetUserEmail(user, userEmailId);
        }

        UserEmail GetUserEmail(User user, long userEmailId)
        {
            return _userEmailRepository.GetByUserId(user.Id).FirstOrDefault(x => x.Id == userEmailId);
        }


        #region Settigns

        /// <summary>
        /// Fills in a signature only when the settings have a structure and the signature text is
        /// blank, so an existing signature is never overwritten.
        /// </summary>
        public void SetDefault(User user, EmailSettingsItem item)
        {

            if (item?.Struct == null)
                return;
            
            if(item.Struct.Sign == null)
                item.Struct.Sign = new EmailSettingsSign();
            
            if (string.IsNullOrWhiteSpace(item.Struct.Sign.Value))
            {
                var name = user.Contact.GetName();

                var phoneList = new List<string>();

                var phone = string.Join("<br>", phoneList);
                item.Struct.Sign.Value = $"\"<p>{name}<br>{phone} Отправлено с Р7-Почты</p>\"";
            }
        }
        
        /// <summary>
        /// Returns the mailbox's first folder of the given type, or null. An Outbox exists only
        /// locally: when it is missing, a record without an external id is saved and appended to
        /// the cached list, so later calls reuse it. Creating it needs at least one folder in the
        /// list, because the owner is copied from the first one. With an empty list, reading
        /// OwnerId from null throws.
        /// </summary>
        public EmailFolder GetSpecialFolder(long userEmailId, EmailFolderType folderType, ISessionContext sessionContext)
        {
            if(!_cacheFoldersByEmailId.TryGetValue(userEmailId, out var folders))
                _cacheFoldersByEmailId.SetValue(userEmailId, folders = _emailFolderRepository.GetByEmailId(userEmailId, sessionContext));

            if (folderType == EmailFolderType.Outbox)
            {
                var result = folders.FirstOrDefault(x => x.Type == EmailFolderType.Outbox);
                if (result == null )
                {

                    result = new EmailFolder
                    {
                        Name = "Исходящие",
                        OwnerId = folders.FirstOrDefault().OwnerId,
                        UserEmailId = userEmailId,
                        Type = EmailFolderType.Outbox
                    };
                    
                    
                    _emailFolderRepository.Save(result);
                    folders.Add(result);
                }
                return result;
            }

            return folders.FirstOrDefault(x => x.Type == folderType);


        }
        /// <summary>
        /// Returns the stored settings parsed from JSON, with the record id attached. When nothing
        /// is stored, it returns a new item passed through SetDefault. If the stored JSON parses to
        /// null, null is returned.
        /// </summary>
        public EmailSettingsItem GetSettings(User user)
        {
            var settings = _userEmailSettingsRepository.GetByUser(user.Id);
            
            var result = new EmailSettingsItem();
            if(settings != null)
            {
                result = JsonConvert.DeserializeObject<EmailSettingsItem>(settings.Json);
                if (result != null)
                {
                    result.Id = settings.Id;
                    return result;
                }
            }
            else
            {
                SetDefault(user, result);
            }

            return result;
        }
        

        /// <summary>
        /// Lists all server folders and returns the first whose attributes map to the type under
        /// MapFolderType's precedence, or null.
        /// </summary>
        public IMailFolder GetFolder(ImapClient imapClient, EmailFolderType emailFolderType)
        {
            return GetAllFolders(imapClient).FirstOrDefault(x => MapFolderType(x.Attributes, x.Name) == emailFolderType);
        }

        /// <summary>
        /// Throws Unacceptable when no user is given. Otherwise the repository lookup is scoped to
        /// the user's id.
        /// </summary>
        public EmailFolder GetFolder(long id, User user)
        {
            if( user == null)
                throw new ApiException(ApiStatusCode.Unacceptable);

            return _emailFolderRepository.Get(id, user.Id);
        }

        /// <summary>
        /// Finds the server folder for a stored record by recomputing each server folder's external
        /// id and comparing. Returns null when folder is null or nothing matches. When no client is
        /// passed, a new connection is made, and InvalidOperationException is thrown if none can be
        /// made.
        /// </summary>
        public IMailFolder GetFolder(User user, EmailFolder folder, ImapClient client = null)
        {
            if (folder != null)
            {
                var userEmail = GetUserEmail(user, folder);
                
                var imapClient = client ?? GetClient(userEmail);
                if (imapClient == null)
                    throw new InvalidOperationException($"UserId:{user.Id}. imapClient is null email:{userEmail.Email};serverId:{userEmail.EmailServer?.Id}");


                var folders = GetAllFolders(imapClient);
                foreach (var value in folders)
                {
                    var externalId = GetExternalId(userEmail.Id, value);
                    if (externalId == folder.ExternalId)
                        return value;

                }
            }
            return null;
        }
        
        public void Run(Action<IMailFolder> action, User user, EmailFolder folder)
        {
            var userEmail = GetUserEmail( user, folder);
            
            // Each call opens its own connection, which is disposed on exit.
            using(var imapClient = GetClient(userEmail))
            {
                
                var realFolder = GetFolder(user, folder, imapClient);

                if (realFolder == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Email folder not found {folder?.Id}");
                }

                // The action decides whether and how to open the folder. Afterwards the folder is
                // closed only if it is still open, and then the client is disposed.
                action.Invoke(realFolder);
                if (realFolder != null &&  realFolder.IsOpen )
                    realFolder.Close();
            }
        }

        /// <summary>
        /// Same as the overload above, but also passes the mailbox to the action, for work such as
        /// Rename that needs its id to build external ids.
        /// </summary>
        public void Run(Action<IMailFolder, UserEmail> action, User user, EmailFolder folder)
        {
            var userEmail = GetUserEmail( user, folder);
            
            using(var imapClient = GetClient(userEmail))
            {
                var realFolder = GetFolder(user, folder, imapClient);

                if (realFolder == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Email folder not found {folder?.Id}");
                }

                action.Invoke(realFolder, userEmail);
                if (realFolder != null &&  realFolder.IsOpen )
                    realFolder.Close();
            }
        }
        
        /// <summary>
        /// Runs the action on each folder over one shared connection, assuming all folders belong
        /// to the mailbox of the first. A folder not found on the server is passed as null, and no
        /// folder is closed here.
        /// </summary>
        public void Run(Action<IMailFolder> action, User user, List<EmailFolder> folders)
        {
            if (!folders.Any())
                return;

            var userEmailId = folders[0].UserEmailId;
            var userEmail = GetUserEmail(user, userEmailId);
            
            using(var imapClient = GetClient(userEmail))
            {

                foreach (var folder in folders)
                {
                    var realFolder = GetFolder( user, folder, imapClient);
                    action.Invoke(realFolder);
                }
            }
        }
        
        /// <summary>
        /// Maps the login type to a SASL mechanism name. Plain maps to "LOGIN", while Anonymous,
        /// Ntlm and OAuth2 map to their own names. Any other type falls back to "PLAIN".
        /// </summary>
        public string GetLoginPlain(EmailLoginType loginType)
        {
            switch (loginType)
            {
                
                case EmailLoginType.Plain:
                    return "LOGIN";
                case EmailLoginType.Anonymous:
                    return "ANONYMOUS";
                case EmailLoginType.Ntlm:
                    return "NTLM";
                case EmailLoginType.OAuth2:
                    return "XOAUTH2";
            }

            return "PLAIN";
        }
        
        /// <summary>
        /// For Plain logins only the part before the first @ is used as the user name. String.Split
        /// always returns at least one element, so an address without @ is kept whole. All other
        /// types log in with the full address.
        /// </summary>
        public string GetEmailLogin(EmailLoginType loginType, string email)
        {
            if(loginType == EmailLoginType.Plain)
            {
                var sps = email.Split("@");
                if (sps.Length > 0)
                {
                    email = sps[0];
                }
            }

            return email;
        }
        
        /// <summary>
        /// Like the list form of Run, but collects the found server folders and calls the action
        /// once with all of them. Folders missing on the server are left out.
        /// </summary>
        public void RunMass(Action<List<IMailFolder>> action, User user, List<EmailFolder> folders)
        {
            if (!folders.Any())
                return;

            var userEmailId = folders[0].UserEmailId;
            var userEmail = GetUserEmail(user, userEmailId);
            
            using(var imapClient = GetClient(userEmail))
            {
               
                var imapFolders = new List<IMailFolder>();

                foreach (var folder in folders)
                {
                    var realFolder = GetFolder( user, folder, imapClient);
                    if (realFolder != null)
                    {
                        imapFolders.Add(realFolder);

                    }
                }
                
                action.Invoke(imapFolders);

            }
        }
        /// <summary>
        /// Connects and authenticates a new IMAP client for the mailbox, and the caller owns and
        /// disposes it. Returns null without connecting when the record is null, the stored
        /// password is empty or the IMAP port is 0. A missing server record and any connect or
        /// login failure are logged and rethrown.
        /// </summary>
        public ImapClient GetNewImapClient(UserEmail email, bool decypt = true)
        {
            if (email == null)
            {
                _localLogger.Warn("User does not have setup for email");
                return null;
            }

            var mail = email.Email;

            try
            {
                if (string.IsNullOrEmpty(email.Password))
                {
                    _localLogger.Warn($"Password can not be null or empty:Email:{mail};Id:{email.Id};UserId:{email.UserId}");
                    return null;
                }

                // The stored password is decrypted unless decypt is false, in which case it is
                // used as given.
                var password = decypt ? _cryptoStorageService.Decrypt(email.Password) : email.Password;
                var client = new ImapClient {SslProtocols = SslProtocols.Default | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13 };


                //Для отладки часто выключим проверку сертификата.  Когда ресурс будет готов к промышленной эксплуатации, будет разрушительно отключать проверку!!!
                if (_securitySettings.SwitchOffCheckSslCert)
                {
                    // With this setting on, certificate revocation is not checked and every server
                    // certificate is accepted.
                    client.CheckCertificateRevocation = false;
                    client.ServerCertificateValidationCallback = ( s, c, h, e) => true;
                    
                }

                var server = email.EmailServer;
                if(server == null)
                    throw new InvalidOperationException($"Email server does not setup for user {email.Id}");
                
                if (server.ImapPort == 0)
                {
                    _localLogger.Warn($"User imap port is zero");
                    return null;
                }
                // The stored connection type is cast straight to MailKit's SecureSocketOptions, so
                // its numbers must match that enum's values.
                var security = (SecureSocketOptions)server.ImapConnectionType;

                var login = GetEmailLogin(server.ImapLoginType, email.Email);
                
                client.Connect(server.ImapServer, server.ImapPort, security);

                var loginPlain = GetLoginPlain(server.ImapLoginType);
                // Anonymous logins skip authentication. Other types authenticate with the
                // mechanism from GetLoginPlain and the user name from GetEmailLogin.
                if (server.ImapLoginType != EmailLoginType.Anonymous)
                    client.Authenticate(SaslMechanism.Create(loginPlain, new NetworkCredential
                    {
                        Password = password, UserName =  login


                    }));
                return client;
            }
            catch (Exception ex)
            {
                _localLogger.Error($"email:{mail};{email.UserId};{ex.Message}",ex);
                throw;
            }
        }

        /// <summary>
        /// Makes a new connection on every call, with the stored password decrypted.
        /// </summary>
        public ImapClient GetClient(UserEmail user)
        {
            return GetNewImapClient(user);

        }

        public TValue Execute<TValue>(Func<IMailFolder, TValue> action, User user, long folderId)
        {
            var folder = GetEmailFolder(folderId,  user);
            return Execute(action, user, folder);
        }

        public TValue Execute<TValue>(Func<IMailFolder, IMailFolder, TValue> action, User user, long fromFolderId, long toFolderId)
        {
            var folderFrom = GetEmailFolder(fromFolderId,  user);
            var folderTo = GetEmailFolder(toFolderId,  user);
            return Execute( action, user, folderFrom, folderTo);

        }

        /// <summary>
        /// Runs a function on two server folders over one connection, for example to move or copy
        /// between them, and closes each one afterwards if the function left it open. Both folders
        /// are looked up in the mailbox of folderFrom.
        /// </summary>
        public TValue Execute<TValue>(Func<IMailFolder, IMailFolder, TValue> action, User user, EmailFolder folderFrom, EmailFolder folderTo)
        {
            var userEmail = GetUserEmail(user, folderFrom);
            using(var imapClient = GetClient(userEmail))
            {
                var imapFolderFrom = GetFolder( user, folderFrom, imapClient);
                var imapFolderTo = GetFolder( user, folderTo, imapClient);
                
                var result = action.Invoke(imapFolderFrom, imapFolderTo);

                if (imapFolderFrom.IsOpen )
                    imapFolderFrom.Close();

                if (imapFolderTo.IsOpen )
                    imapFolderTo.Close();

                return result;
            }
        }
        
        /// <summary>
        /// Throws NotFound with NotFoundImapFolder when the record has no matching server folder.
        /// </summary>
        public TValue Execute<TValue>(Func<IMailFolder, TValue> action, User user, EmailFolder folder)
        {
            var userEmail = GetUserEmail(user, folder);
            using(var imapClient = GetClient(userEmail))
            {
                var imapFolder = GetFolder(user, folder, imapClient);

                if (imapFolder == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, ErrorCodes.EmailErrors.NotFoundImapFolder, $"Not found imap folder {userEmail?.Id}, {userEmail?.Email}");
                }
                
                var result = action.Invoke(imapFolder);

                if (imapFolder.IsOpen )
                    imapFolder.Close();


                return result;
            }
        }

        
        #endregion

        /// <summary>
        /// Moves a folder under another one and keeps its name. ParentId is set in memory before
        /// the server call but saved only after it, so an exception on the server leaves the stored
        /// record unchanged.
        /// </summary>
        public bool MoveFolder(long fromId, long toId, User user)
        {
            var folderFrom = GetEmailFolder(fromId, user);
            var userEmail = GetUserEmail(user, folderFrom);
            var folderTo = GetEmailFolder(toId, user);

            folderFrom.ParentId = toId;
            Execute(delegate(IMailFolder imapFolderFrom, IMailFolder imapFolderTo)
            {
                imapFolderFrom.Rename(imapFolderTo, folderFrom.Name);

                // The full name has changed, so the external id is recomputed from the moved
                // server folder.
                folderFrom.ExternalId = GetExternalId(userEmail.Id, imapFolderFrom);
                return true;
            }, user, folderFrom, folderTo);


            _emailFolderRepository.Save(folderFrom);
            _cacheFolders.Clear();

            return true;
        }

        
        /// <summary>
        /// Creates a folder on the server and stores its record. Throws Conflict when the user
        /// already has a folder with that name under that parent.
        /// </summary>
        public EmailFolder Create(string name, long? parentId, User user)
        {
            if(_emailFolderRepository.GetExists(name, parentId, user.Id) != null)
                throw new ApiException(ApiStatusCode.Conflict, $"Email folder already exists {name};{parentId}");


            if (parentId != null)
            {
                var folder = GetEmailFolder(parentId.Value,  user);
                // With a parent, the new folder is created inside the parent's server folder,
                // which is opened for writing first.
                return Execute(delegate(IMailFolder imapFolder)
                {
                    var userEmail = GetUserEmail(user, folder);
                    imapFolder.Open(FolderAccess.ReadWrite);
                    return CreateLocal(name, userEmail, imapFolder, parentId);
                }, user, folder);
            }
            else
            {
                
                //Creating from root

                var userEmail = _userEmailRepository.GetByUserId(user.Id).FirstOrDefault();
                if(userEmail == null)
                    throw new ApiException(ApiStatusCode.NotFound, 54001, "Not found any email server configuration for user");
                
                

                // Without a parent, the folder goes under the personal namespace root of the first
                // mailbox found for the user. PersonalNamespaces[0] throws if the server reports
                // no namespace.
                var client = GetClient(userEmail);

                var toplevel = client.GetFolder(client.PersonalNamespaces[0]);
                
                
                return CreateLocal(name, userEmail, toplevel, null);
                
            }

        }

        
        /// <summary>
        /// Runs func while holding a lock on callObject, so calls made through here on the same
        /// client run one at a time. With null it runs without a lock.
        /// </summary>
        static TValue Execute<TValue>(object callObject,Func<TValue> func)
        {
            if (callObject == null)
            {
                return func.Invoke();
            }
            lock (callObject)
            {
                return func.Invoke();
            }
        }
        
        /// <summary>
        /// Lists every folder under the client's first personal namespace, one call at a time per
        /// client. First throws if the server reports no namespace.
        /// </summary>
        static IList<IMailFolder> GetAllFolders(ImapClient imapClient)
        {
            var result = Execute(imapClient, ()=>
            {
                var personalNamespace = imapClient.PersonalNamespaces.First();

                var folders = imapClient.GetFolders(personalNamespace);

                return folders;
            });
            return result;

        }
        
        /// <summary>
        /// Lists all folders again on each call and scans them linearly, comparing recomputed
        /// external ids. Returns null when nothing matches.
        /// </summary>
        public IMailFolder GetIMailFolder(ImapClient imapClient, UserEmail userEmail, string externalId)
        {
            var folders = GetAllFolders(imapClient);
            foreach (var value in folders)
            {
                var externalIdReal = GetExternalId(userEmail.Id, value);
                if (externalIdReal == externalId)
                    return value;

            }

            return null;
        }


    }
}
