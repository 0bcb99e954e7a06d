using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Common.Extensions
{
    public static class CommonStringExtensions
    {
        /// <summary>
        /// Lower-case hex MD5 of the UTF-8 text (StringHelper.GetMd5); null stays null.
        /// </summary>
        public static string ComputeMd5String(this string text)
        {
            return text == null ? null : text.GetMd5();
        }

        /// <summary>
        /// Bare, lower-case jid: "User@Host/Phone" gives "user@host".
        /// </summary>
        public static string NormalizeJid(this string jid)
        {
            if (string.IsNullOrEmpty(jid))
                return jid;
            var slash = jid.IndexOf('/');
            return (slash < 0 ? jid : jid.Substring(0, slash)).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The 16 bytes of the guid as 22 URL-safe base64 characters.
        /// </summary>
        public static string ToShortGuid(this Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray()).Substring(0, 22).Replace('/', '_').Replace('+', '-');
        }

        /// <summary>
        /// The first item, or the default value when there is none.
        /// </summary>
        public static T CustomFirst<T>(this IEnumerable<T> items)
        {
            return items == null ? default : items.FirstOrDefault();
        }
    }
}
