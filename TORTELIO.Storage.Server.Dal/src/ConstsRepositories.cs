/*
 * Names connections and a user-actions store, and adds a string extension that cuts text to a
 * leading prefix.
 */
using System;
using System.Linq;

namespace TORTELIO.Storage.Server.Dal
{
    public static class ConstsRepositories
    {
        public static readonly string PaymentsConnection = "Payments";
        public static readonly string R7StorageServerConnection = "R7StorageServer";
        public static readonly string GeoNamesConnection = "GeoNames";

        public static readonly string R7StorageServerUserActions = "R7StorageServerUserActions";

        /// <summary>
        /// Null or empty text yields empty; otherwise it takes min(length, count) characters, so
        /// "abcdef" with count 4 gives "abcd".
        /// </summary>
        public static string GetSubstring (this string text, int count = 250)
        {
            if (string.IsNullOrEmpty (text))
                return string.Empty;

            var s = Math.Min (text.Length, count);
            return text.Substring (0, s);
        }
    }
}
