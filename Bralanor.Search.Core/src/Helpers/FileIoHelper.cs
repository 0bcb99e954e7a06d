using System.IO;

namespace Bralanor.Search.Core.Helpers
{
    internal static class FileIoHelper
    {
        /// <summary>
        /// Deletes the folder with everything in it; a missing folder is nothing to do.
        /// </summary>
        public static void Delete(string folder)
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
