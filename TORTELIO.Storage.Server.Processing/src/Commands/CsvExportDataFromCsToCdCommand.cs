/*
 * Imports users, folders and file versions from three semicolon-separated CSV files into the
 * storage server for one configured customer. Execute loads each CSV into plain row objects
 * through LoadData and a per-type mapper, then runs the steps in a fixed order. Users come first,
 * because folders and files look up the saved User and its root directories by the CSV user id.
 * Top-level folders are then bound to those root directories before subfolders are created beneath
 * them, and files are saved last into whatever folder their folder_id resolved to. The row objects
 * carry the shared state between steps: EtdUserExportData.User and RootDictionary, and
 * FolderExportData.Folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    /// <summary>
    /// A run-once import command. Configuration is read once in the constructor, and the state
    /// built during Execute lives on the row objects rather than in fields.
    /// </summary>
    public sealed class CsvExportDataFromCsToCdCommand : ICommand
    {
        private readonly ISettings _settings;
        private readonly IDirectoryService _directoryService;
        private readonly IFileService _fileService;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDocumentService _documentService;
        private readonly IPasswordService _passwordService;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IUserService _userService;
        private readonly IUserRepository _userRepository;
        private readonly ILogger _logger;
        private readonly string _userCsv;
        private readonly string _folderCsv;
        private readonly string _fileCsv;
        private readonly string _fileFolder;
        private int _customerId;


        public CsvExportDataFromCsToCdCommand(ISettings settings,
            ILoggerFactory loggerFactory,
            IDirectoryService directoryService,
            IFileService fileService,
            IDocumentRepository documentRepository,
            IDocumentService documentService,
            IPasswordService passwordService,
            IDocumentDirectoryRepository documentDirectoryRepository,
            IUserService userService,
            IUserRepository userRepository
        )
        {
            _settings = settings;
            _directoryService = directoryService;
            _fileService = fileService;
            _documentRepository = documentRepository;
            _documentService = documentService;
            _passwordService = passwordService;
            _documentDirectoryRepository = documentDirectoryRepository;
            _userService = userService;
            _userRepository = userRepository;

            _logger = loggerFactory.CreateLogger<CsvExportDataFromCsToCdCommand>();
            // The CSV names default to users.csv, folders.csv and files.csv; relative paths
            // resolve against the process working directory.
            _userCsv = settings.GetAttStrValue("usercsv", "users.csv");
            _folderCsv = settings.GetAttStrValue("foldercsv", "folders.csv");
            _fileCsv = settings.GetAttStrValue("filecsv", "files.csv");

            // _fileFolder is the root searched recursively for per-file content directories;
            // _customerId (default 1) is stamped on every user and directory created here.
            _fileFolder = _settings.GetAttStrValue("folder", "Files");
            _customerId = _settings.GetAttIntValue("customer", 1);
        }

        public void Dispose()
        {
        }

        public void Execute()
        {
            List<EtdUserExportData> users = new List<EtdUserExportData>();
            List<FileExportData> files = new List<FileExportData>();
            List<FolderExportData> folders = new List<FolderExportData>();

            // A missing CSV leaves its list empty instead of failing: with no files.csv, for
            // example, the run still creates users and folders.
            LoadData(_userCsv, users, MapUsers);
            LoadData(_fileCsv, files, MapFile);
            LoadData(_folderCsv, folders, MapFolder);

            // Must precede the dictionaries and later steps, which read the User and
            // RootDictionary that this call sets on each row.
            ExportUsers(users);
            // Keys are the CSV id values. A duplicate id in users.csv or folders.csv makes
            // ToDictionary throw, which ends the run after the users have already been saved.
            var userDict = users.ToDictionary(x => x.id);
            var folderDict = folders.ToDictionary(x => x.id);
            // Folders must be resolved before files, because ExportFiles only uses folders whose
            // Folder was set here.
            ExportFolders(folders, userDict, folderDict);
            ExportFiles(files, folderDict, userDict);
        }

        /// <summary>
        /// For each CSV user, finds an existing account by external id or creates one, then records
        /// the account and its root directories on the row for the folder and file steps.
        /// </summary>
        private void ExportUsers(List<EtdUserExportData> users)
        {
            foreach (var userExportData in users)
            {
                // The numeric identifier becomes the external id that finds an already-imported
                // user; a row without that column leaves it at 0 and yields "0".
                var externalId = userExportData.esia_identifier.ToString();
                var contact = new Contact
                {
                    Email = userExportData.email,
                    ExternalId = externalId,
                    FirstName = userExportData.firstname,
                    Surname = userExportData.lastname,
                    Login = userExportData.username
                };
                // This lookup means reruns reuse existing users instead of duplicating them; an
                // existing user's stored details are not updated from the CSV.
                var user = _userRepository.GetExternalId(externalId);

                // A new account gets a hash of a random GUID as its password, so it has no known
                // password after import.
                if (user == null)
                {
                    user = new User()
                    {
                        Contact = contact,
                        Email = userExportData.email,
                        Login = userExportData.username,
                        Name = contact.GetFullName(),
                        Type = UserType.RealUser,
                        PasswordHash = _passwordService.GetHash(Guid.NewGuid().ToString(), externalId),
                        CustomerId = _customerId,
                        Status = Contracts.Models.UserStatus.Active
                    };
                    _userService.SaveUsers(user);
                    // Copy runs only for newly created users, after SaveUsers, and uses the
                    // configured customer id.
                    _documentDirectoryRepository.Copy(user.Id, _customerId);
                    _logger.LogInformation("user Exported " + user.Login);
                }
                else
                {
                    _logger.LogInformation("Already exists " + user.Login);
                }

                // Root directories are read for new and existing users alike; ExportFolders
                // indexes this dictionary by DirectoryType.
                var directories = _directoryService.GetRootDirectories(user, false);
                userExportData.RootDictionary = directories;
                userExportData.User = user;
            }
        }

        /// <summary>
        /// Places folders in two passes: top-level rows (parent_id 0) are bound to the creator's
        /// existing root directories, and every other row gets a Common directory created under its
        /// parent's resolved directory.
        /// </summary>
        private void ExportFolders(List<FolderExportData> folders, Dictionary<string, EtdUserExportData> userDict, Dictionary<long, FolderExportData> folderDict)
        {
            var folderData = folders.Where(x => x.parent_id == 0);

            foreach (var folderExportData in folderData)
            {
                // create_by is matched against the id column of users.csv. A folder with an
                // unknown creator keeps Folder null, so its subfolders and files are skipped.
                if (userDict.ContainsKey(folderExportData.create_by))
                {
                    var userExportData = userDict[folderExportData.create_by];
                    if (folderExportData.parent_id == 0)
                    {
                        if (userExportData.RootDictionary == null)
                        {
                            userExportData.RootDictionary =
                                _directoryService.GetRootDirectories(userExportData.User, false);
                        }

                        var rootDictionary = userExportData.RootDictionary;
                        // The folder type selects a root directory. Types 13 and any unlisted
                        // value leave Folder null. For the other mapped types, a missing root
                        // entry makes the indexer throw KeyNotFoundException; it is not caught
                        // here and ends Execute.
                        switch (folderExportData.folder_type)
                        {
                            case 13:
                                break;
                            case 5:
                                folderExportData.Folder = rootDictionary[DirectoryType.UserMounted];
                                break;
                            case 6:
                                folderExportData.Folder = rootDictionary[DirectoryType.UserForSignDocuments];
                                break;
                            case 10:
                                folderExportData.Folder = rootDictionary[DirectoryType.UserOutBox];
                                break;
                            case 11:
                                folderExportData.Folder = rootDictionary[DirectoryType.UserBasket];
                                break;
                            case 1:
                                folderExportData.Folder = rootDictionary[DirectoryType.UserProject];
                                break;
                            case 3:
                                folderExportData.Folder = rootDictionary[DirectoryType.UserGlossary];
                                break;
                            case 12:
                            {
                                // Type 12 is the only type checked before indexing, so a user
                                // without that root directory just leaves the folder unplaced.
                                if (rootDictionary.ContainsKey(DirectoryType.UserReportScheme))
                                    folderExportData.Folder = rootDictionary[DirectoryType.UserReportScheme];
                                break;
                            }
                        }
                    }
                }
            }

            // Runs in CSV order, so a parent must already be placed. For example, row 7 (parent 3,
            // top-level) followed by row 9 (parent 7) works; row 9 listed before row 7 leaves 9,
            // and everything under it, unplaced.
            foreach (var folderExportData in
                folders.Where(x => x.parent_id != 0))
            {
                if (folderExportData.Folder == null)
                {
                    if (userDict.ContainsKey(folderExportData.create_by))
                    {
                        var userExportData = userDict[folderExportData.create_by];

                        if (folderDict.ContainsKey(folderExportData.parent_id))
                        {
                            var parentDirectory = folderDict[folderExportData.parent_id].Folder;
                            if (parentDirectory != null)
                            {
                                // Reuses a directory with the same title under the same parent, so
                                // a rerun does not create duplicates.
                                var documentDirectory =
                                    _documentDirectoryRepository.GetExists(parentDirectory.Id,
                                        folderExportData.title, null);
                                if (documentDirectory == null)
                                {
                                    // New directories are of type Common and owned by the creating
                                    // user; the title serves as both name and description.
                                    documentDirectory = _directoryService.AddDirectory(
                                        new DocumentDirectoryDto()
                                        {
                                            CustomerId = _customerId,
                                            Description = folderExportData.title,
                                            Name = folderExportData.title,
                                            OwnerId = userExportData.User.Id,
                                            ParentId = parentDirectory.Id,
                                            Type = DirectoryType.Common
                                        });
                                }

                                _logger.LogInformation($"Folder exported: {folderExportData.id}");
                                folderExportData.Folder = documentDirectory;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves every file version whose folder was placed and whose creator is known; rows that
        /// fail either check are skipped without a log entry.
        /// </summary>
        private void ExportFiles(List<FileExportData> files, Dictionary<long, FolderExportData> folderDict,
            Dictionary<string, EtdUserExportData> userDict)
        {
            // GroupBy keeps the order in which each id first appears, and versions are saved in
            // ascending order. The first version creates the document; later ones find it by name
            // and take the update path in SaveFiles.
            var items = files.GroupBy(x => x.id);
            foreach (var grouping in items)
            {
                foreach (var fileExportData in grouping.OrderBy(x => x.version))
                {
                    if (folderDict.ContainsKey(fileExportData.folder_id))
                    {
                        var directory = folderDict[fileExportData.folder_id];
                        if (directory.Folder != null)
                        {
                            if (userDict.ContainsKey(fileExportData.create_by))
                            {
                                // Each version has its own try block, so a failure such as a
                                // missing content directory or a service error is logged and the
                                // import moves on to the next version.
                                try
                                {
                                    SaveFiles(userDict, fileExportData, directory.Folder);
                                }
                                catch (Exception e)
                                {
                                    _logger.LogError(e, e.Message);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one version's content from &lt;dir&gt;/v{version}/content.{ext}, where &lt;dir&gt;
        /// is the file_{id} directory, then updates the document with the same title in the target
        /// directory or creates a new one.
        /// </summary>
        private void SaveFiles(Dictionary<string, EtdUserExportData> userDict, FileExportData fileExportData,
            DocumentDirectory documentDirectory)
        {
            // Takes the first directory named file_{id} anywhere below _fileFolder. If there is
            // none, folder is null and Path.Combine throws ArgumentNullException, which
            // ExportFiles catches.
            var folder = Directory.GetDirectories(_fileFolder,
                    $"file_{fileExportData.id}", SearchOption.AllDirectories)
                .FirstOrDefault();
            string title = fileExportData.title;
            // The extension is the text after the last dot: id 42, version 2 and title
            // "report.final.pdf" give …/file_42/v2/content.pdf. A title with no dot, such as
            // "readme", gives content.readme.
            string lastExt = title.Split('.').LastOrDefault();
            var fileName = "content." + lastExt;


            string filePath = Path.Combine(folder, $"v{fileExportData.version}", fileName);
            // When the content file is absent, this version is skipped without a log entry.
            if (File.Exists(filePath))
            {
                // Every imported document gets the Public access modifier.
                FileAccessModifier modifier = FileAccessModifier.Public;
                _logger.LogInformation("File found " + filePath);
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var userExportData = userDict[fileExportData.create_by];
                    // A title match in the target directory decides between updating an existing
                    // document and creating a new one.
                    var id = _documentRepository.GetIdByName(documentDirectory.Id, title);
                    var mimeType = FileMimeType.GetMimeType(title);
                    var dataModel = new FileEntity()
                    {
                        AccessModifier = (int) modifier,
                        Description = fileExportData.comment,
                        DirectoryId = documentDirectory.Id,
                        Name = title,
                        OwnerId = userExportData.User.Id,
                        Status = FileStatus.Uploaded,
                        MimeType = mimeType,
                        Size = fileStream.Length
                    };
                    // If the name resolves to an id but GetShort returns no record, neither branch
                    // runs and nothing is saved for this version.
                    if (id != null)
                    {
                        var exists = _documentRepository.GetShort(new List<long> {id.Value}).FirstOrDefault();
                        if (exists != null)
                        {
                            // The existing record is passed with new metadata and the still-open
                            // stream, which is disposed only after this call returns.
                            _documentService.SaveExists(new FileResult
                            {
                                File = new FileDataModel()
                                {
                                    AccessModifier = modifier,
                                    Description = fileExportData.comment,
                                    Name = title,
                                    OwnerId = userExportData.User.Id,
                                    Status = FileStatus.Uploaded,
                                    MimeType = mimeType,
                                    Size = fileStream.Length
                                },
                                Stream = fileStream
                            }, userExportData.User, null,exists);
                            return;
                        }
                    }
                    else
                    {
                        // The file entity is saved before DocumentInfo is built, because
                        // DocumentInfo reads dataModel.Id.
                        _fileService.Save(dataModel, fileStream);
                        var info = new DocumentInfo
                        {
                            Description = fileExportData.comment,
                            DirectoryId = documentDirectory.Id,
                            FileId = dataModel.Id,
                            MimeType = dataModel.MimeType,
                            OwnerId = userExportData.User.Id,
                            Size = fileStream.Length,
                            Name = dataModel.Name
                        };
                        _documentService.Save(new SaveDocumentInfoRequest
                        {
                            User = userExportData.User,
                            Directory = documentDirectory.Map(userExportData.User),
                            Documents = new List<DocumentInfo>() {info}
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns without changes when the file is absent. Otherwise it parses the first line as
        /// headers and turns each later line into a new TValue filled through func.
        /// </summary>
        private void LoadData<TValue>(string fileName, List<TValue> users, Action<string, TValue, string> func)
            where TValue : class, new()
        {
            if (!File.Exists(fileName))
                return;
            // All lines are read before the file is renamed with a "_" prefix in the same folder,
            // overwriting any earlier one. For example, data/users.csv becomes data/_users.csv, so
            // the next run finds no file and imports nothing from it.
            var fileLines = File.ReadAllLines(fileName);
            FileInfo fileInfo = new FileInfo(fileName);
            var s = Path.Combine(fileInfo.Directory.FullName, "_" + fileInfo.Name);
            fileInfo.MoveTo(s, true);
            {
                var dict = new Dictionary<int, string>();
                for (var i = 0; i < fileLines.Length; i++)
                {
                    // A plain split on ';' with no quote handling, so a value containing ';'
                    // shifts every later column.
                    var rows = fileLines[i].Split(';');
                    if (i == 0)
                    {
                        FillHeaders(rows, dict);
                    }
                    else
                    {
                        TValue obj = new TValue();
                        for (int j = 0; j < rows.Length; j++)
                        {
                            string item = rows[j];
                            // Empty cells, "NULL" in any letter case, and cells beyond the named
                            // headers are skipped. The row is still added even if every cell was
                            // skipped, leaving default field values.
                            if (!String.IsNullOrEmpty(item) && item.ToUpperInvariant() != "NULL" &&
                                dict.ContainsKey(j))
                            {
                                var field = dict[j];
                                // Parse failures in the mappers are not caught, so a bad value
                                // ends the run after the source file has already been renamed.
                                func.Invoke(field, obj, item);
                            }
                        }

                        users.Add(obj);
                    }
                }
            }
        }

        /// <summary>
        /// Header names are matched exactly and case-sensitively, and unknown columns are ignored.
        /// id stays a string because the create_by values in folders and files must equal it.
        /// </summary>
        private static void MapUsers(string field, EtdUserExportData obj, string item)
        {
            switch (field)
            {
                case "tenant":
                    obj.tenant = Int64.Parse(item);
                    break;
                case "id":
                    obj.id = item;
                    break;
                case "etd_id":
                    obj.etd_id = long.Parse(item);
                    break;
                case "esia_identifier":
                    obj.esia_identifier = long.Parse(item);
                    break;
                case "username":
                    obj.username = item;
                    break;
                case "firstname":
                    obj.firstname = item;
                    break;
                case "lastname":
                    obj.lastname = item;
                    break;
                case "email":
                    obj.email = item;
                    break;
                case "create_on":
                    obj.create_on = item;
                    break;
                case "last_modified":
                    obj.last_modified = item;
                    break;
            }
        }

        /// <summary>
        /// Numeric columns throw FormatException on non-numeric text; folder_type selects the root
        /// directory in ExportFolders.
        /// </summary>
        private static void MapFolder(string field, FolderExportData obj, string item)
        {
            switch (field)
            {
                case "id":
                    obj.id = long.Parse(item);
                    break;
                case "parent_id":
                    obj.parent_id = long.Parse(item);
                    break;
                case "folder_type":
                    obj.folder_type = Convert.ToInt32(item);
                    break;
                case "title":
                    obj.title = item;
                    break;
                case "create_by":
                    obj.create_by = item;
                    break;
                case "create_on":
                    obj.create_on = item;
                    break;
                case "modified_by":
                    obj.modified_by = item;
                    break;
                case "modified_on":
                    obj.modified_on = item;
                    break;
                case "foldersCount":
                    obj.foldersCount = Convert.ToInt32(item);
                    break;
                case "filesCount":
                    obj.filesCount = Convert.ToInt32(item);
                    break;
            }
        }

        /// <summary>
        /// folder_id, version_group and current_version go through Convert.ToInt32, so values
        /// outside the int range throw OverflowException even though the fields are long. No column
        /// fills category.
        /// </summary>
        private static void MapFile(string field, FileExportData obj, string item)
        {
            switch (field)
            {
                case "id":
                    obj.id = long.Parse(item);
                    break;
                case "version":
                    obj.version = long.Parse(item);
                    break;
                case "version_group":
                    obj.version_group = Convert.ToInt32(item);
                    break;
                case "current_version":
                    obj.current_version = Convert.ToInt32(item);
                    break;
                case "folder_id":
                    obj.folder_id = Convert.ToInt32(item);
                    break;
                case "title":
                    obj.title = item;
                    break;
                case "create_by":
                    obj.create_by = item;
                    break;
                case "create_on":
                    obj.create_on = item;
                    break;
                case "modified_by":
                    obj.modified_by = item;
                    break;
                case "modified_on":
                    obj.modified_on = item;
                    break;
                case "content_length":
                    obj.content_length = Convert.ToInt32(item);
                    break;
                case "comment":
                    obj.comment = item;
                    break;
            }
        }

        /// <summary>
        /// Maps column index to header name. An empty header cell leaves its column unnamed and
        /// therefore ignored. With two identical headers, both columns are mapped and the later one
        /// overwrites the earlier on each row.
        /// </summary>
        private static void FillHeaders(string[] items, Dictionary<int, string> dict)
        {
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i];
                if (!String.IsNullOrEmpty(item))
                {
                    dict[i] = item;
                }
            }
        }
    }

    /// <summary>
    /// One users.csv row, with field names matching its headers. RootDictionary and User are filled
    /// by ExportUsers and read by the folder and file steps.
    /// </summary>
    sealed class EtdUserExportData
    {
        public long tenant;
        public string id;
        public long etd_id;
        public long esia_identifier;
        public string username;
        public string firstname;
        public string lastname;
        public string email;
        public string create_on;
        public string last_modified;
        public Dictionary<DirectoryType, DocumentDirectory> RootDictionary;
        public User User;
    }

    /// <summary>
    /// One files.csv row describing a single version; every version of a file shares the same id.
    /// </summary>
    sealed class FileExportData
    {
      public long id;
      public long version;
      public long version_group;
      public long current_version;
      public long folder_id;
      public string title;
      public int content_length;
      public string category;
      public string create_by;
      public string create_on;
      public string modified_on;
      public string modified_by;
      public string comment;
        
    }

    /// <summary>
    /// One folders.csv row. Folder stays null until ExportFolders places it, and a null Folder
    /// makes its subfolders and files get skipped.
    /// </summary>
    sealed class FolderExportData
    {
        public long id;
        public long parent_id;
        public string title;
        public int folder_type;
        public string create_by;
        public string create_on;
        public string modified_by;
        public string modified_on;
        public int foldersCount;
        public int filesCount;
        public DocumentDirectory Folder;
    }
}
