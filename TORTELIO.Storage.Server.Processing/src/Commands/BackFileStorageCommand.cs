/*
 * Makes a dated copy of a file-storage directory: Execute checks that the configured source folder
 * exists, creates a subfolder of the backup folder named by the current UTC day, and copies the
 * whole source tree into it with CopyAll. The older subfolders whose path contains a hyphen are
 * then deleted.
 */
using System;
using System.IO;
using System.Linq;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class BackFileStorageCommand : ICommand, IDisposable
    {
        private readonly ILogger _logger;
        private readonly string _dir;
        private readonly string _toDir;
        
        public BackFileStorageCommand(ISettings settings, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<BackFileStorageCommand>();
            _dir = MessageHandlerSettingsHelper.GetAttStrValue(settings, "directory" , "/var/r7-office/filestorage");
            // A relative path here, such as "backup", resolves against the process working
            // directory.
            _toDir = MessageHandlerSettingsHelper.GetAttStrValue(settings, "toDirectory" , "backup");
        }
        
        public void Dispose()
        {
        }

        /// <summary>
        /// Recursive copy: creates the target if needed, overwrites same-named files, then repeats
        /// for each subfolder; files already in the target but absent in the source are kept.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target) {
           if (!Directory.Exists(target.FullName)) {
              Directory.CreateDirectory(target.FullName);
           }
           foreach (FileInfo fi in source.GetFiles()) {
              fi.CopyTo(Path.Combine(target.FullName,fi.Name), true);
           }
           foreach (DirectoryInfo diSourceSubDir in source.GetDirectories()) {
              DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
              CopyAll(diSourceSubDir, nextTargetSubDir);
           }
        }
        
        public void Execute()
        {
            _logger.LogInformation($"Start backup");
            if (Directory.Exists(_dir))
            {
                if (!Directory.Exists(_toDir))
                    Directory.CreateDirectory(_toDir);
                var dir = Path.Combine(_toDir, DateTime.UtcNow.ToString("yyyy-MM-dd"));
                // Listed before today's folder is created, so the deletion loop below cannot
                // remove the copy just made.
                var toDirs = Directory.GetDirectories(_toDir);
                // If today's folder already exists, nothing is copied or deleted, so a second run
                // on the same UTC day does nothing.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    
                    var source = new DirectoryInfo(_dir);
                    var target = new DirectoryInfo(dir);
                    CopyAll(source, target);
                    foreach (var d in toDirs)
                    {
                        // The check is on the full path, not just the folder name.
                        if (d.Contains("-"))
                            Directory.Delete(d, true);
                    }
                }
            }
            _logger.LogInformation($"End backup");
        }
    }
}
