namespace Bralanor.Search.Core.Common.Extensions
{
    public static class StringExtension
    {
        /// <summary>
        /// The text between the first start mark and the next end mark after it; empty when a
        /// mark is missing.
        /// </summary>
        public static string GetSubstring(string value, string start, string end)
        {
            var from = value.IndexOf(start, System.StringComparison.Ordinal);
            return from < 0 ? string.Empty : GetSubstring(value, from + start.Length, end);
        }

        /// <summary>
        /// The text from startIndex up to the next end mark, or to the end of the text when there
        /// is none.
        /// </summary>
        public static string GetSubstring(string value, int startIndex, string end)
        {
            var to = value.IndexOf(end, startIndex, System.StringComparison.Ordinal);
            return to < 0 ? value.Substring(startIndex) : value.Substring(startIndex, to - startIndex);
        }
    }
}
