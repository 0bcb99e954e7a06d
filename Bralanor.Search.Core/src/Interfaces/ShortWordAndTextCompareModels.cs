/*
 * Plain data holders. ShortWord pairs a word with a Regex and its explanations, and
 * ShortWordResult lists the tokens found in a text along with whether it matched. The text-compare
 * pair carries two texts in and four nullable distances out.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bralanor.Search.Core.Interfaces
{
    public sealed class ShortWord
    {
        public string Word;
        public Regex Regex;
        public List<string> Explains;
    }

    public sealed class ShortWordResult
    {
        public List<ShortWordToken> Items;
        public string Text;
        public bool IsMatch;
    }

    public sealed class ShortWordToken
    {
        public ShortWord ShortWord;
        public string Value;
        public int Position;
    }

    public sealed class TextCompareResult
    {
        public double? Distance { get; set; }
        public double? OntoDistance { get; set; }
        public double? WikiDistance { get; set; }
        public double? RootDistance { get; set; }
    }

    public sealed class TextCompareRequest
    {
        public string FirstText { get; set; }
        public string SecondText { get; set; }
        public bool IsCorrect { get; set; }
    }
}
