/*
 * Moves one user of an external export into this storage per call, in a fixed order. ExportUser
 * first finds or creates the account and stores it, with its root directories, on UserExportData.
 * ExportFolders then maps the exported folder tree onto directories, and SaveFile turns each file
 * version found on disk into a document or a new version of one. Favourites met along the way wait
 * in _favorites under the user's external id and are written only by a later ExportFavorites call
 * for that user. Roles, reader rights and mailboxes are separate calls, which need
 * UserExportData.User that ExportUser sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Services.Impl.ExportUsers
{
    /// <summary>
    /// Takes users, folders, files, favourites and mailboxes of the export source over, as the CSV
    /// import command does: a user is found by his external id or made; top folders land on the
    /// user's root directories by folder type, the others below their parent (reused by title);
    /// file versions come from &lt;path&gt;/.../file_&lt;id&gt;/v&lt;version&gt;/content.&lt;ext&gt;
    /// and become documents or new versions of the document of the same title.
    /// </summary>
    public class ExportUsersService : IExportUsersService
    {
        private readonly IUserService _userService;
        private readonly IUserRepository _userRepository;
        private readonly IPasswordService _passwordService;
        private readonly IRoleService _roleService;
        private readonly IRoleRepository _roleRepository;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDocumentService _documentService;
        private readonly IFileService _fileService;
        private readonly IAccessRightsService _accessRightsService;
        private readonly IUserFavoriteRepository _userFavoriteRepository;
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly IEmailServerRepository _emailServerRepository;
        private readonly ILogger _logger;

        /// <summary>
        /// Favourite directories and documents met by ExportUser, by external id of the user, until
        /// ExportFavorites stores them.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<(FavoriteTypes Type, long Id)>> _favorites = new ConcurrentDictionary<string, List<(FavoriteTypes, long)>>();

        public ExportUsersService(IUserService userService, IUserRepository userRepository, IPasswordService passwordService,
            IRoleService roleService, IRoleRepository roleRepository, IDirectoryService directoryService,
            IDocumentDirectoryRepository documentDirectoryRepository, IDocumentRepository documentRepository,
            IDocumentService documentService, IFileService fileService, IAccessRightsService accessRightsService,
            IUserFavoriteRepository userFavoriteRepository, IUserEmailRepository userEmailRepository,
            IEmailServerRepository emailServerRepository, ILoggerFactory loggerFactory)
        {
            _userService = userService;
            _userRepository = userRepository;
            _passwordService = passwordService;
            _roleService = roleService;
            _roleRepository = roleRepository;
            _directoryService = directoryService;
            _documentDirectoryRepository = documentDirectoryRepository;
            _documentRepository = documentRepository;
            _documentService = documentService;
            _fileService = fileService;
            _accessRightsService = accessRightsService;
            _userFavoriteRepository = userFavoriteRepository;
            _userEmailRepository = userEmailRepository;
            _emailServerRepository = emailServerRepository;
            _logger = loggerFactory.CreateLogger<ExportUsersService>();
        }

        /// <summary>
        /// Every folder by id, each linked to its parent; a folder keeps its own creator.
        /// </summary>
        public Dictionary<long, FolderExportData> GetFolderTree(List<ExportFolderInfo> all)
        {
            // Duplicate ids keep only their first entry, so a later duplicate never enters the
            // tree.
            var tree = all.Select(FolderExportData.MapFolder).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());
            foreach (var folder in tree.Values)
            {
                // ParentId 0 marks a top folder. A parent id absent from the input leaves the
                // folder without a Parent link. Example: folders 1 (parent 0), 2 (parent 1) and 3
                // (parent 9) give folder 1 the child 2 and leave folder 3 unlinked.
                if (folder.ParentId != 0 && tree.TryGetValue(folder.ParentId, out var parent))
                {
                    parent.Children.Add(folder);
                    folder.Parent = parent;
                }
            }

            return tree;
        }

        /// <summary>
        /// Works like the request overload but saves no files and collects no favourites. Parents
        /// are looked up only among the given folders, first entry per id.
        /// </summary>
        public User ExportOnlyFoldersUser(UserExportData userExportData, List<FolderExportData> folders, int customerId = 1)
        {
            var user = ExportUser(userExportData, customerId);
            ExportFolders(userExportData, folders, folders.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First()));
            return user;
        }

        public User ExportUser(CsExportUserRequest request)
        {
            var user = ExportUser(request.User, request.customerId);
            // A prepared FolderDictionary, such as the one GetFolderTree returns, lets parents
            // come from outside request.Folders. Without one, only folders of this request can be
            // parents.
            var folders = request.FolderDictionary ?? request.Folders.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());
            // This must run before favourites and files are handled, since both read the Folder
            // that ExportFolders sets.
            ExportFolders(request.User, request.Folders, folders);

            // The list is created once per external id and shared by all calls for that user until
            // ExportFavorites removes it, so several requests for one user add to the same list.
            var favorites = _favorites.GetOrAdd(request.User.ExternalId, _ => new List<(FavoriteTypes, long)>());
            // Only folders that received a directory count as favourites; they are stored as
            // FavoriteTypes.Documents with the directory id.
            favorites.AddRange(request.Folders.Where(x => x.IsFavorite && x.Folder != null).Select(x => (FavoriteTypes.Documents, x.Folder.Id)));

            // Files are grouped by id, each group sorted by ascending Version, and groups keep the
            // order of their first appearance. So v1 is saved before v2, and v2 then goes into the
            // document v1 created, found by title in SaveFile.
            foreach (var file in (request.Files ?? new List<FileExportData>()).GroupBy(x => x.Id).SelectMany(x => x.OrderBy(f => f.Version)))
            {
                // A file whose folder is unknown or has no directory is skipped without logging.
                if (!folders.TryGetValue(file.FolderId, out var folder) || folder.Folder == null)
                    continue;
                // A failure on one file is logged and the loop goes on with the next, so one bad
                // file does not stop the user's remaining files.
                try
                {
                    var documentId = SaveFile(request.User, file, folder.Folder, request.FilePath);
                    // A version whose content was not found gives null and adds no favourite.
                    // Every saved version of a favourite file adds the same document id, and
                    // ExportFavorites later collapses these with Distinct.
                    if (documentId.HasValue && file.IsFavorite)
                        favorites.Add((FavoriteTypes.File, documentId.Value));
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"File {file}: {e.Message}");
                }
            }

            return user;
        }

        public void ExportFavorites(UserExportData userExportData)
        {
            // TryRemove takes the list out, so a second call for the same user stores nothing. If
            // the user is missing, the collected favourites are dropped as well.
            if (!_favorites.TryRemove(userExportData.ExternalId, out var favorites) || userExportData.User == null)
                return;

            // One Add per favourite type, with ids de-duplicated. Example: (File, 7), (File, 7),
            // (Documents, 3) gives Add([7], user, File) and Add([3], user, Documents).
            foreach (var group in favorites.GroupBy(x => x.Type))
                _userFavoriteRepository.Add(group.Select(x => x.Id).Distinct().ToArray(), userExportData.User.Id, group.Key);
        }

        /// <summary>
        /// The customer gets its role of all users when it has none.
        /// </summary>
        public void ExportRoles(int customerId = 1)
        {
            // A second call finds the role already there and adds nothing. ExportUserRoles depends
            // on this role existing.
            if (!_roleService.Get(customerId, RoleType.IntraNetUsers).Any())
                _roleService.Add(new Role { CustomerId = customerId, Type = RoleType.IntraNetUsers, Name = "Пользователи" });
        }

        public void ExportUserRoles(User user)
        {
            // Only the customer's all-users roles that the user does not hold yet are added.
            // Example: customer roles 4 and 5, and the user holds 5, so AddUserRole(user, [4]).
            var roles = _roleService.Get(user.CustomerId, RoleType.IntraNetUsers).Select(x => x.Id)
                .Except(_roleService.GetByUser(user, true).Select(x => x.Id)).ToList();
            if (roles.Any())
                _roleRepository.AddUserRole(user.Id, roles);
            // The cache is reset even when nothing was added.
            _roleService.ResetUserCache(user.Id);
        }

        public void ExportFileRights(UserExportData user, FileExportData fileExportData, DocumentInfo doc)
        {
            // The grant is made on behalf of the document's owner, and user.User must already have
            // been set by ExportUser.
            _accessRightsService.AddUsers(new List<long> { doc.Id }, new List<long> { user.User.Id }, EntityTypes.Document, AccessType.Reader, doc.OwnerId);
        }

        public void ExportFolderRights(UserExportData user, FolderExportData folderExportData)
        {
            // A folder that received no directory gets no rights.
            if (folderExportData.Folder != null)
                _accessRightsService.AddUsers(new List<long> { folderExportData.Folder.Id }, new List<long> { user.User.Id }, EntityTypes.Directory, AccessType.Reader, folderExportData.Folder.OwnerId);
        }

        /// <summary>
        /// A user made here gets a random password; he sets his own through the password reset.
        /// </summary>
        public User ExportUser(UserExportData userExportData, int customerId)
        {
            // The lookup by external id makes repeated calls reuse the existing user unchanged: no
            // profile fields are updated and the password is not reset.
            var user = _userRepository.GetExternalId(userExportData.ExternalId);
            if (user == null)
            {
                var contact = new Contact
                {
                    Email = userExportData.Email,
                    ExternalId = userExportData.ExternalId,
                    FirstName = userExportData.Firstname,
                    Surname = userExportData.Lastname,
                    Login = userExportData.Login,
                    PhoneNumber = userExportData.Phone,
                    BirthDate = userExportData.BirthDate,
                    Address = userExportData.Location
                };
                user = new User
                {
                    Contact = contact,
                    Email = userExportData.Email,
                    Login = userExportData.Login ?? userExportData.Email ?? userExportData.ExternalId,
                    Name = contact.GetFullName(),
                    Type = UserType.RealUser,
                    Gender = userExportData.Gender,
                    PasswordHash = _passwordService.GetHash(userExportData.Password ?? Guid.NewGuid().ToString(), userExportData.ExternalId),
                    CustomerId = customerId,
                    Status = UserStatus.Active
                };
                // The user is saved before the directory copy and the log line, which use user.Id
                // and user.Login.
                _userService.SaveUsers(user);
                _documentDirectoryRepository.Copy(user.Id, customerId);
                _logger.LogInformation("User exported " + user.Login);
            }

            // Both a found and a new user are stored here. ExportFolders reads RootDictionary and
            // later steps read User, so this must run first.
            userExportData.User = user;
            userExportData.RootDictionary = _directoryService.GetRootDirectories(user, false);
            return user;
        }

        /// <summary>
        /// The mailbox joins the mail server of the customer that serves its domain.
        /// </summary>
        public void ExportUserMails(User user, ExportEmail mail)
        {
            // The domain is the text after the last '@'. An address without '@' is taken whole as
            // the domain.
            var domain = mail.Address.Split('@').Last();
            // The server lookup comes before the duplicate check, so an address of a domain with
            // no server throws even if it is already stored.
            var server = _emailServerRepository.GetByDomain(domain, user.CustomerId)
                         ?? throw new InvalidOperationException($"No mail server of customer {user.CustomerId} for {domain}");
            // An address this user already has is left unchanged, including its password.
            if (_userEmailRepository.GetByEmail(mail.Address, user.Id) != null)
                return;

            _userEmailRepository.Save(new UserEmail { Email = mail.Address, Password = mail.Password, UserId = user.Id, EmailServer = server });
        }

        private void ExportFolders(UserExportData userExportData, List<FolderExportData> folders, Dictionary<long, FolderExportData> folderDict)
        {
            // Without root directories no top folder is mapped, and then no other folder can find
            // a parent.
            var roots = userExportData.RootDictionary ?? new Dictionary<DirectoryType, DocumentDirectory>();
            foreach (var folder in folders.Where(x => x.ParentId == 0))
            {
                // Other FolderType values, or a type whose root the user lacks, leave the top
                // folder without a directory, so its whole subtree is skipped below.
                var type = folder.FolderType switch
                {
                    1 => DirectoryType.UserProject,
                    3 => DirectoryType.UserGlossary,
                    5 => DirectoryType.UserMounted,
                    6 => DirectoryType.UserForSignDocuments,
                    10 => DirectoryType.UserOutBox,
                    11 => DirectoryType.UserBasket,
                    12 => DirectoryType.UserReportScheme,
                    _ => (DirectoryType?)null
                };
                if (type.HasValue && roots.TryGetValue(type.Value, out var root))
                    folder.Folder = root;
            }

            // This is a single pass in list order, and folders already given a directory are not
            // redone. A child listed before its parent finds the parent's Folder still null and is
            // skipped, unless the parent was mapped in an earlier call.
            foreach (var folder in folders.Where(x => x.ParentId != 0 && x.Folder == null))
            {
                var parent = folderDict.TryGetValue(folder.ParentId, out var parentData) ? parentData.Folder : null;
                if (parent == null)
                    continue;

                // A directory of the same title under the parent, for this user, is reused, so
                // rerunning the export does not duplicate it. Otherwise a Common directory is made
                // with the title as both name and description.
                folder.Folder = _documentDirectoryRepository.GetExists(parent.Id, folder.Title, userExportData.User.Id)
                                ?? _directoryService.AddDirectory(new DocumentDirectoryDto
                                {
                                    CustomerId = userExportData.User.CustomerId,
                                    Name = folder.Title,
                                    Description = folder.Title,
                                    OwnerId = userExportData.User.Id,
                                    ParentId = parent.Id,
                                    Type = DirectoryType.Common
                                });
            }
        }

        /// <summary>
        /// The id of the document the version went to; null when its content is not there.
        /// </summary>
        private long? SaveFile(UserExportData userExportData, FileExportData file, DocumentDirectory directory, string path)
        {
            // The whole tree under path is searched for a directory named file_<id>, and the first
            // match is taken. Example: id 42, version 3, title report.pdf gives
            // <match>/v3/content.pdf. A title without a dot uses the whole title as the extension.
            var folder = Directory.GetDirectories(path, $"file_{file.Id}", SearchOption.AllDirectories).FirstOrDefault();
            var filePath = folder == null ? null : Path.Combine(folder, $"v{file.Version}", "content." + file.Title.Split('.').Last());
            // Missing content touches no document and returns null.
            if (filePath == null || !File.Exists(filePath))
                return null;

            // The stream stays open through both saves and is disposed when the method returns.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // The file's own user id is the owner when it is given; otherwise the exporting user
            // is.
            var owner = file.UserId ?? userExportData.User.Id;
            var mimeType = FileMimeType.GetMimeType(file.Title);
            // A document of the same name in the directory receives this version as a new version
            // instead of a new document being made.
            var id = _documentRepository.GetIdByName(directory.Id, file.Title);
            // If GetShort returns nothing for the found id, a new document is made.
            var exists = id == null ? null : _documentRepository.GetShort(new List<long> { id.Value }).FirstOrDefault();
            if (exists != null)
            {
                _documentService.SaveExists(new Files.Entities.FileResult
                {
                    File = new Files.Entities.FileDataModel
                    {
                        AccessModifier = FileAccessModifier.Public,
                        Description = file.Comment,
                        Name = file.Title,
                        OwnerId = owner,
                        Status = FileStatus.Uploaded,
                        MimeType = mimeType,
                        Size = stream.Length
                    },
                    Stream = stream
                }, userExportData.User, null, exists);
                return exists.Id;
            }

            // The content is stored first as a file entity, and its Id links the DocumentInfo made
            // next.
            var entity = _fileService.Save(new FileEntity
            {
                AccessModifier = (int)FileAccessModifier.Public,
                Description = file.Comment,
                DirectoryId = directory.Id,
                Name = file.Title,
                OwnerId = owner,
                Status = FileStatus.Uploaded,
                MimeType = mimeType,
                Size = stream.Length
            }, stream);
            var documents = _documentService.Save(new SaveDocumentInfoRequest
            {
                User = userExportData.User,
                Directory = new DocumentDirectoryDataModel { Id = directory.Id, Name = directory.Name, Type = directory.Type, OwnerId = directory.OwnerId, ParentId = directory.ParentId },
                Documents = new List<DocumentInfo>
                {
                    new DocumentInfo { Name = file.Title, Description = file.Comment, DirectoryId = directory.Id, FileId = entity.Id, MimeType = mimeType, OwnerId = owner, Size = stream.Length }
                }
            });
            // This is null when Save returns null or an empty list.
            return documents?.FirstOrDefault()?.Id;
        }
    }
}
