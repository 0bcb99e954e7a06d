/*
 * Pattern helpers where * stands for any run of characters, including none, and ? for exactly one
 * character; all comparisons are ordinal and case-sensitive.
 */
using System;

namespace Bralanor.Search.Core.Terms;

internal static class WildcardPattern
{
    /// <summary>
    /// Returns the text before the first * or ?; for example, AB*C gives AB. Without either it
    /// returns the whole pattern, and null or empty gives an empty string.
    /// </summary>
    public static string GetLiteralPrefix(string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return string.Empty;

        var span = pattern.AsSpan();
        var idx = span.IndexOfAny('*', '?');

        return idx < 0 ? pattern : pattern.Substring(0, idx);
    }


    /// <summary>
    /// A greedy scan that remembers the last * and, on a mismatch, retries with that star covering
    /// one more character. Example, AB*D against ABCD: A and B match, * is noted at pattern index
    /// 2, D misses C, so the star takes C, and D then matches D, which uses up the pattern.
    /// Trailing stars are skipped at the end, so an empty value matches only an empty or all-star
    /// pattern.
    /// </summary>
    public static bool IsMatch(string pattern, string value)
    {
        // simple * and ? matcher
        if (pattern is null ||
            value is null)
            return false;

        var pi = 0; // pattern index
        var vi = 0; // value index
        var starIdx = -1;
        var match = 0;

        while (vi < value.Length)
        {
            if (pi < pattern.Length &&
                (pattern[pi] == '?' || pattern[pi] == value[vi]))
            {
                // direct character or ?
                pi++;
                vi++;
            }
            else if (pi < pattern.Length && pattern[pi] == '*')
            {
                // * - remember position
                starIdx = pi++;
                match = vi;
            }
            else if (starIdx >= 0)
            {
                // backtrack to last asterisk
                pi = starIdx + 1;
                vi = ++match;
            }
            else
            {
                // no match
                return false;
            }
        }

        // eat trailing asterisk
        while (pi < pattern.Length && pattern[pi] == '*')
            pi++;

        return pi == pattern.Length;
    }
}
