/*
 * Turns free user text into a search string: words are uppercased and joined by single spaces, and
 * longer ones get a trailing "*" wildcard.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Impl.Helpers
{
    public static class SearchHelper
    {
        private static readonly Regex _regexWord = new Regex (@"(?<word>[\w\d\?\*]+)", RegexOptions.Compiled);

        public static string GetQuery (this string query)
        {
            query = Regex.Replace (query, @"\s+", " ");

            var newQuery = query.ToUpperInvariant ();
            var words = _regexWord.Matches(newQuery);

            var res = new List <string> (words.Count);
            foreach (Match word in words) {
                if (word.Success) {
                    var str = word.Groups ["word"].Value;
                    str = Regex.Replace (str, @"(^[-/])|([-/]\z)", " ");
                    // Words over three characters without a trailing * or ? get one, so "report
                    // ab" gives "REPORT* AB".
                    if (str.Length > 3 && !str.EndsWith ("*") && !str.EndsWith ("?"))
                        str += "*";
                    res.Add (str);
                }
            }
            return string.Join (" ", res);
        }
    }
}
