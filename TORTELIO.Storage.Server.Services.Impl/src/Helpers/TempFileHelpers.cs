/*
 * Resolves the Temp folder under the file storage root once, caches it for all callers, and makes
 * sure the folder exists before returning it.
 */
using FileStorage.Core;
using System.IO;

namespace TORTELIO.Storage.Server.Services.Impl.Helpers {
    public static class TempFileHelpers
    {
        private static string _tempDir;
        private static readonly object _lock = new object ();

        public static string GetTempDir ()
        {
            // A double-checked lock makes concurrent first calls build the path only once.
            if (string.IsNullOrWhiteSpace (_tempDir))
                lock (_lock) {
                    if (string.IsNullOrWhiteSpace (_tempDir)) {
                        var fileSettings = new FileStorageSettings (); 
                        _tempDir = Path.Combine (fileSettings.RootDirectory, "Temp");
                    }
                }
            if (!Directory.Exists (_tempDir))
                Directory.CreateDirectory (_tempDir);
            return _tempDir;
        }
    }
}
