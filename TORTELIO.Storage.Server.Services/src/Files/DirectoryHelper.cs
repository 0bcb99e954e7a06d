using System.IO;

namespace TORTELIO.Storage.Server.Services.Files
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// Makes the folder empty: deletes it with its content when it exists, then creates it.
        /// </summary>
        public static void Recreate(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
        }
    }
}
