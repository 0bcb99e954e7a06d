// Stand-in for FileStorage.Core: file operations shared by the local stores.
using System;
using System.IO;

namespace FileStorage.Core
{
    internal static class LocalFiles
    {
        public const string DefaultName = "Default";

        /// <summary>Writes to a temporary file beside the target, then puts it in place, so readers never see half a file.</summary>
        public static void Save(string path, Stream stream)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    stream.CopyTo(file);
                }

                File.Move(temp, path, true);
            }
            finally
            {
                File.Delete(temp);
            }
        }

        public static Stream Open(string path)
        {
            return File.Exists(path)
                ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                : null;
        }

        public static bool Delete(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            File.Delete(path);
            return true;
        }

        public static string[] GetNames(string directory)
        {
            return Directory.Exists(directory)
                ? Array.ConvertAll(Directory.GetDirectories(directory), x => Path.GetFileName(x))
                : Array.Empty<string>();
        }
    }
}
