/*
 * Typed wiki dictionary service: it lists words or main words for a type string, maps text to
 * lists of WikiItem per key, and matches token lists or raw text into a WikiItemMatchResult.
 * Contains takes main-form results and returns a string-to-string map, and Replace takes and
 * returns a string.
 */
namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    using Bralanor.Search.Core.Common.Entities;
    using Bralanor.Search.Core.Common.Interfaces;
    using System.Collections.Generic;

    public interface IWikiDictionaryService
    {
        List<string> GetWords(string type);

        IEnumerable<string> GetMainWords(string type);


        Dictionary<string, List<WikiItem>> Get(string text);

        Dictionary<string, Lexis> GetNegativeWords();

        Dictionary<string, string> Contains(string type, List<WordMainFormFound> destenationWords);

        List<WikiItem> GetWordInfo(string word);

        WikiItemMatchResult<List<MatchWordToken>> Search(List<MatchWordToken> tokens);

        string Replace(string text);

        void Add(List<WikiItemInfo> items);

        WikiItem GetByType(string type);

        WikiItemMatchResult<List<MatchWordToken>> Match(string text);
    }
}
