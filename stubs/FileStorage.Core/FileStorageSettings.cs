// Stand-in for FileStorage.Core: where the local file store keeps its files.
using System;
using System.IO;
using FileStorage.Core.Interfaces.Settings;
using Microsoft.Extensions.Configuration;

namespace FileStorage.Core
{
    /// <summary>
    /// RootDirectory is "fileStorage:rootDirectory" from appsettings.json beside the binary or the
    /// environment (fileStorage__rootDirectory); without it, the folder FileStorage beside the binary.
    /// </summary>
    public class FileStorageSettings : IFileStorageSettings
    {
        public FileStorageSettings()
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", true, false)
                .AddEnvironmentVariables()
                .Build();
            var root = configuration["fileStorage:rootDirectory"];
            RootDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(root)
                ? Path.Combine(AppContext.BaseDirectory, "FileStorage")
                : root);
        }

        public string RootDirectory { get; set; }
    }
}
