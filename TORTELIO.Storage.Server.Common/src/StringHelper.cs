/*
 * Extension helpers for strings and byte arrays: URL joining, e-mail and password checks,
 * truncation, SHA-1 and MD5 hex digests, invariant integer formatting and a raw char-to-byte round
 * trip. The two e-mail checks build on each other: IsValidateEmailIntegration runs the shared
 * regex first and then rejects further characters. The hash methods differ in letter case.
 * GetSha1Hash goes through GetHashString and yields upper-case hex, while GetMd5 yields lower-case
 * hex.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SecurityCryptography = System.Security.Cryptography;
using TORTELIO.Storage.Server.Common.Utilities;

namespace TORTELIO.Storage.Server.Common
{
    public static class StringHelper
    {
        /// <summary>
        /// The local part allows word characters, dots and hyphens. The domain must end in one or
        /// more labels, each a dot followed by two to five word characters, so a domain with no dot
        /// fails.
        /// </summary>
        private static Regex _emailRegex = new Regex(@"^([\w\d\.\-_]+)@(?<domain>([\w\d\-\.]+)((\.(\w){2,5})+)$)", RegexOptions.Compiled);
        /// <summary>
        /// Both length bounds are inclusive: 8 and 22 characters are accepted, 7 and 23 are not.
        /// </summary>
        private const int MinLENGTH = 8;
        private const int MaxLENGTH = 22;

        public static string UrlCombine(this string url, string path)
        {
            // A slash is added only when url lacks a trailing one. A leading slash on path is
            // kept, so a base ending in / joined with /x gives //x.
            string urlSlash = url.EndsWith("/") ? "" : "/";
            return url + urlSlash + path;
        }

        public static bool IsValidateEmailPassword(this string password)
        {
            // Null, empty or all-whitespace input throws instead of returning false, so callers
            // must catch the exception or pre-check the value.
            if (String.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentNullException();
            }
            bool isMinLenght = password.Length >= MinLENGTH && password.Length <= MaxLENGTH;
            bool isUpperChar = false;
            bool isLowerChar = false;
            bool isDigitChar = false;
            bool isWhiteSpace = false;
            // When the length is out of range the loop is skipped, and the final return yields
            // false.
            if (isMinLenght)
            {
                var valuesChars = password.ToCharArray();
                foreach (var validationChar in valuesChars)
                {
                    // Each character is tested in order: upper case, lower case, digit,
                    // whitespace, then the allowed symbols. Char.IsUpper and Char.IsLower accept
                    // letters of any script, not only ASCII.
                    if (Char.IsUpper(validationChar))
                    {
                        isUpperChar = true;
                        continue;
                    }

                    if (Char.IsLower(validationChar))
                    {
                        isLowerChar = true;
                        continue;
                    }

                    if (Char.IsDigit(validationChar))
                    {
                        isDigitChar = true;
                        continue;
                    }

                    if (Char.IsWhiteSpace(validationChar))
                    {
                        isWhiteSpace = true;
                        continue;
                    }
                    switch (validationChar)
                    {
                        case '-' :
                        case '_' :
                        case '+' :
                        case '/' :
                        case '*' :
                        case '%' :
                        case '?' :
                        case '=' :
                        case ':' :
                        case '@' :
                        case '#' :
                        case '[' :
                        case ']' :
                        case '~' :
                        case '^' :
                        case '{' :
                        case '|' :
                        case '}' :
                        case '\\' :
                            continue;
                        // Any other character, for example '!', '.' or '$', rejects the password
                        // at once. Example: Abcdef12 passes, Abcdef1! fails at '!', and abcdef12
                        // fails for lack of an upper-case letter.
                        default :
                            return false;
                    }
                }
            }
            // Whitespace is only noted inside the loop and rejected here, so a space anywhere
            // fails even when every other rule holds.
            if (isWhiteSpace)
            {
                return false;
            }

            return isMinLenght && isUpperChar && isLowerChar && isDigitChar;
        }

        public static bool IsValidateEmailIntegration(this string email)
        {
            // The regex runs first, and a null email makes Regex.Match throw
            // ArgumentNullException.
            if (!email.IsValidEmail())
            {
                return false;
            }
            foreach(var checkChar in email.ToCharArray())
            {
                if (Char.IsWhiteSpace(checkChar))
                {
                    return false;
                }
                // Once the regex has passed, any listed symbol rejects the address; every other
                // character passes.
                switch(checkChar)
                {
                    case '%' :
                    case '?' :
                    case '=' :
                    case ':' :
                    case '+' :
                    case '/' :
                    case '*' :
                    case '#' :
                    case '[' :
                    case ']' :
                    case '~' :
                    case '^' :
                    case '{' :
                    case '|' :
                    case '}' :
                    case '\\' :
                        return false;
                    default :
                        continue;
                }
            }
            return true;
        }

        public static bool IsValidEmail(this string email)
        {
            var matchMail = _emailRegex.Match(email);
            if (!matchMail.Success)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// count defaults to 250. Null or empty text gives an empty string, a count larger than the
        /// text returns the text whole, and hello with 3 gives hel. A negative count makes
        /// Substring throw.
        /// </summary>
        public static string GetSubstringMax(this string text, int count = 250)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            int textMaxLenghtNewFriend = Math.Min(text.Length, count);
            return text.Substring(0, textMaxLenghtNewFriend);
        }

        public static string GetSha1Hash(this string value)
        {
            using (var hasher = SHA1.Create())
            {
                // Null is hashed as the empty string rather than throwing.
                value = value ?? string.Empty;
                hasher.ComputeHash(Encoding.UTF8.GetBytes(value));

                // hasher.Hash holds the digest computed just above; GetHashString renders its 20
                // bytes as 40 upper-case hex characters.
                return GetHashString(hasher.Hash);
            }
        }

        public static string GetMd5(this string text)
        {  
            // Text is hashed as UTF-8 bytes, and null text throws from GetBytes.
            return GetMd5(Encoding.UTF8.GetBytes(text));  
        }

        public static string GetMd5(this byte[] utf8Bytes)
        {
            using(var md5 = new SecurityCryptography.MD5CryptoServiceProvider())
            {
                var hash = md5.ComputeHash(utf8Bytes);

                var formatHash = new StringBuilder(32);
                foreach (var b in hash)
                {
                    // x2 formats each of the 16 digest bytes as two lower-case hex digits, giving
                    // 32 characters.
                    formatHash.Append(b.ToString("x2").ToLower());
                }
                return formatHash.ToString();
            }  
        }

        public static string GetHashString(this byte[] hash)
        {
            // A capacity of 32 is only a starting size. The builder grows for longer input, adding
            // two upper-case hex digits per byte.
            var formatHash = new StringBuilder(32);
            foreach (var b in hash)
            {
                formatHash.Append(b.ToString("X2"));
            }
            return formatHash.ToString();
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string Fill(this string format, params object[] args)
        {
            // Formats with the current culture, since no format provider is passed.
            return string.Format(format, args);
        }


        public static string Convert(this int val)
        {
            // The invariant culture makes the output independent of the calling thread's culture.
            return val.ToString(CultureInfo.InvariantCulture);
        }

        public static string Convert(this int? value)
        {
            // A null int? becomes an empty string, not "0".
            if(value.HasValue == false)
            {
                return string.Empty;
            }
            return value.Value.Convert();
        }

        public static byte[] ToBytes(this string value)
        {
            if(value.IsNullOrEmpty())
            {
                return null;
            }

            // Copies the raw UTF-16 code units, two bytes per char in the machine's byte order,
            // with no encoding step. Null or empty text gives null, not an empty array.
            var bytes = new byte[value.Length * sizeof(char)];
            System.Buffer.BlockCopy(value.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static string FromBytes(this byte[] bytes)
        {
            // An empty array gives null, and a null array throws from Any. Reading the bytes back
            // as UTF-16 code units matches ToBytes, so ToBytes followed by FromBytes restores the
            // text, except that empty text comes back as null.
            if(bytes.Any() == false)
            {
                return null;
            }
        
            // An odd byte count is one byte more than the char array holds, and BlockCopy then
            // throws ArgumentException.
            var chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }
    }
}
