/*
 * String helpers that pull phone numbers and e-mail addresses out of free text, rewrite 10-digit
 * and 8-prefixed phones into a 7-prefixed form, compare strings null-tolerantly and hash
 * passwords. ParsePhone and IsPhone build on ParseEmail and NormalizePhone, and the two static
 * regexes are shared by the single and list parsers.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TORTELIO.Storage.Server.Contracts.Helpers
{
    public static class AdditionalStringExtensions
    {
        /// <summary>
        /// Optional leading +, ( or spaces, then exactly 11 digits, each of which may be preceded
        /// by -, (, ) or whitespace. Example: "+7 (912) 345-67-89" matches in full; fewer than 11
        /// digits gives no match.
        /// </summary>
        static Regex PhoneRegex = new Regex("[\\+\\(\\s]*(([\\-\\(\\)\\s]*[0-9]){11})", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        
        /// <summary>
        /// Local part, @, domain, a dot and 2 to 6 letters, case-insensitive, found anywhere in the
        /// text.
        /// </summary>
        static Regex EmailRegex = new Regex("[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,6}", RegexOptions.IgnoreCase);

        public static string TrimSafely(this string str)
        {
            return (str ?? string.Empty).Trim();
        }

        /// <summary>
        /// Strips every non-digit; a 10-digit result gets a leading 7, and an 11-digit one starting
        /// with 8 has that 8 changed to 7, while other lengths come back as bare digits. Example:
        /// "8 (912) 345-67-89" becomes "79123456789". Blank or null input gives null.
        /// </summary>
        public static string NormalizePhone(this string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                return null;
            }

            phone = phone.TrimStart().TrimEnd();
            phone = Regex.Replace(phone, "[\\D]", string.Empty);

            if (phone.Length == 10)
            {
                phone = "7" + phone;
            }

            if (phone.Length == 11 && phone[0] == '8')
            {
                phone = "7" + phone.Substring(1);
            }

            return phone;
        }

        public static string ParsePhone(this string phone)
        {
            // Text holding an e-mail yields an empty string, while text with no phone yields null.
            if (!string.IsNullOrEmpty(ParseEmail(phone)))
            {
                return "";
            }

            phone = (phone ?? string.Empty).Trim(' ', '\t', '\u00A0');
            var regex = PhoneRegex;
            var match = regex.Match(phone);

            if (!match.Success)
            {
                return null;
            }

            return NormalizePhone(match.Value);
        }

        /// <summary>
        /// Returns raw matched text, not normalized, in first-seen order with exact duplicates
        /// dropped. textToScrape must not be null, since Regex.Match throws on null.
        /// </summary>
        public static List<string> ParsePhones(this string textToScrape)
        {
            var regex = PhoneRegex;
            var results = new List<string>();
            var match = regex.Match(textToScrape);

            while (match.Success)
            {
                if (!results.Contains(match.Value))
                {
                    results.Add(match.Value);
                }

                match = match.NextMatch();
            }

            return results;
        }

        public static string ParseEmail(this string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            email = email.Trim(' ', '\t', '\u00A0');
            var regex = EmailRegex;
            var match = regex.Match(email);

            if (!match.Success)
            {
                return null;
            }

            return match.Value;
        }

        public static List<string> ParseEmails(this string textToScrape)
        {
            var regex = EmailRegex;
            var results = new List<string>();
            var match = regex.Match(textToScrape);

            while (match.Success)
            {
                if (!results.Contains(match.Value))
                {
                    results.Add(match.Value);
                }

                match = match.NextMatch();
            }

            return results;
        }

        public static int CompareEx(this string strA, string strB, System.StringComparison comparison)
        {
            return string.Compare(strA ?? string.Empty, strB ?? string.Empty, comparison);
        }

        /// <summary>
        /// Both sides are trimmed and null becomes empty, so null equals "  " and " a" equals "a".
        /// </summary>
        public static bool EqualsEx(this string strA, string strB, System.StringComparison comparison)
        {
            return string.Equals(strA.TrimSafely(), strB.TrimSafely(), comparison);
        }

        /// <summary>
        /// Whether the text is a phone number, as ParsePhone finds one, rather than a login or an
        /// e-mail.
        /// </summary>
        public static bool IsPhone(this string value)
        {
            return !string.IsNullOrWhiteSpace(value) && !string.IsNullOrEmpty(value.ParsePhone());
        }

        /// <summary>
        /// Base64 SHA-512 of the ASCII bytes of the password, the hash of older accounts.
        /// </summary>
        public static string GetPasswordHash(this string password)
        {
            // Null hashes the same as an empty string; Encoding.ASCII turns each non-ASCII
            // character into '?' before hashing.
            using (var sha = SHA512.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(password ?? string.Empty)));
        }
    }
}
