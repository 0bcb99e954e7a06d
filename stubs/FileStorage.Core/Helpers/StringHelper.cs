// Stand-in for FileStorage.Core: string helpers (SHA-1 key of a text, empty check).
using System;
using System.Security.Cryptography;
using System.Text;

namespace FileStorage.Core.Helpers
{
    public static class StringHelper
    {
        /// <summary>Upper-case hex SHA-1 of the UTF-8 text; null is hashed as empty.</summary>
        public static string GetSha1Hash(this string value)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>The text itself when it is a plain file name, else its SHA-1, so no key leaves its folder.</summary>
        internal static string ToFileName(string value)
        {
            foreach (var c in value ?? string.Empty)
            {
                if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_' && c != '.')
                {
                    return GetSha1Hash(value);
                }
            }

            return string.IsNullOrEmpty(value) || value.Trim('.').Length == 0 ? GetSha1Hash(value) : value;
        }
    }
}
