using System;
using System.Security.Cryptography;
using System.Text;

namespace Bralanor.Search.Core.Common.Extensions
{
    public static class CryptographyExtensions
    {
        /// <summary>
        /// MD5 of the UTF-8 text as 32 lower-case hex digits.
        /// </summary>
        public static string ComputeMd5String(this string value)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }
    }
}
