using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TORTELIO.Storage.Server.Common.Extensions
{
    public static class CommonStringExtensions
    {
        /// <summary>
        /// Pass phrase of Encrypt and Decrypt; the hosts set it from the keyPhraze setting.
        /// </summary>
        public static string Phraze { get; set; }

        /// <summary>
        /// Lower-cased with the invariant culture; null stays null.
        /// </summary>
        public static string ToLowerInvariantLocal(this string text)
        {
            return text?.ToLowerInvariant();
        }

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

        /// <summary>
        /// AES of the UTF-8 text under a key made from Phraze, as URL-safe base64 with the IV in
        /// front; null stays null.
        /// </summary>
        public static string Encrypt(this string text)
        {
            if (text == null)
                return null;
            using (var aes = CreateAes())
            {
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(text);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray()).Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>
        /// The text Encrypt gave the value for; null when the value is not one of its results
        /// under the current Phraze.
        /// </summary>
        public static string Decrypt(this string value)
        {
            try
            {
                var data = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/'));
                using (var aes = CreateAes())
                {
                    aes.IV = data.Take(16).ToArray();
                    return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException || e is NullReferenceException)
            {
                return null;
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Phraze ?? string.Empty));
            return aes;
        }
    }
}
