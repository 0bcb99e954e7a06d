/*
 * Imports one user's folders, files and favorites that were exported from another system, via the
 * export-users service. The handler caches each user's ExternalId after a successful import, and a
 * later message for a cached id returns at once. Cache access is guarded by a static lock.
 * Favorites are imported only when OnlyFiles is false. Errors are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
    public class ImportDataWithFilesFromCsToCdMessage
    {
        public ExportUserInfo userInfo { get; set; }

        public List<FolderExportData> FoldersInfo { get; set; }

        public List<ExportFileInfo> FilesInfo { get; set; }

        public string Path { get; set; }

        public int CustomerId { get; set; }

        /// <summary>
        /// When set, the favorites step is skipped as well.
        /// </summary>
        public bool OnlyFiles { get; set; }
    }

    public sealed class ImportDataWithFilesFromCsToCdHandler : IMessageHandler<ImportDataWithFilesFromCsToCdMessage>
    {
        private readonly ILogger _logger;

        private readonly IExportUsersService _exportUsersService;

        /// <summary>
        /// The lock is static and shared by every handler instance, while each instance builds its
        /// own cache.
        /// </summary>
        private static object _locker = new object();

        private readonly ICache<string, ExportUserInfo> _cache;

        public ImportDataWithFilesFromCsToCdHandler(ILoggerFactory loggerFactory, IExportUsersService exportUsersService)
        {
            _logger = loggerFactory.CreateLogger<ImportDataWithFilesFromCsToCdHandler>();
            _exportUsersService = exportUsersService;
            // The cache is built with the value 180. What that number controls is defined by the
            // Cache type.
            _cache = new Cache<string, ExportUserInfo>(180);
        }

        public void Handle(ImportDataWithFilesFromCsToCdMessage message)
        {
            var uid = message.userInfo.ExternalId;

            try {

                lock (_locker)
                {
                    // A uid already in this instance's cache is logged as an error and skipped
                    // without importing again.
                    if (_cache.IsExists(uid))
                    {
                        _logger.LogError("Already exported");
                        return;
                    }

                    // The uid is cached only after the import succeeds, so a failed import can be
                    // retried.
                }

                var user = UserExportData.MapUser(message.userInfo);

                var folders = message.FoldersInfo;

                // Files are converted field by field by MapFile. Folders are passed on as they
                // are.
                var files = message.FilesInfo.Select(MapFile).ToList();

                _exportUsersService.ExportUser(new CsExportUserRequest { User = user, Folders = folders, Files = files, FilePath = message.Path, customerId = message.CustomerId, OnlyFiles = message.OnlyFiles});

                if (!message.OnlyFiles)
                {
                    _exportUsersService.ExportFavorites(user);
                }

                lock (_locker)
                {
                    _cache[uid] = message.userInfo;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Export " + uid + " user error, " + ex.Message);
                // Rethrowing passes the failure to the caller, and since the uid was never cached,
                // a later message for it runs again.
                throw;
            }
        }

        /// <summary>
        /// Copies the listed fields one to one, with no checks or conversion.
        /// </summary>
        private static FileExportData MapFile(ExportFileInfo file)
        {
            return new FileExportData
            {
                Id = file.Id,
                FolderId = file.FolderId,
                Title = file.Title,
                CreateBy = file.CreateBy,
                Comment = file.Comment,
                Length = file.Length,
                Version = file.Version,
                IsFavorite = file.IsFavorite,
                UserId = file.UserId
            };
        }
    }
}
