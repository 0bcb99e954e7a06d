/*
 * String-keyed dictionary of Lexis entries, enumerated as entries. Add has an overload with an
 * isNew flag, and GetNew lists new entries. GetKeys takes a start and end length, and FindWord
 * returns a list of entries for a value.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    using System.Collections.Generic;
    using Bralanor.Search.Core.Common.Entities;

    public interface IWordDictionary : IEnumerable<Lexis>
    {
        Lexis this[string word] { get; }

        bool ContainsKey(string key);

        /// <summary>
        /// The key must be upper case already.
        /// </summary>
        bool TryGetValue(string key, out Lexis value);

        IEnumerable<string> Keys { get; }

        IEnumerable<string> GetKeys(int startLen, int endLen);

        void Add(Lexis lexis);

        void Add(Lexis lexis, bool isNew);

        IEnumerable<Lexis> GetNew();

        void SetEndLoad();

        void AddRange(IEnumerable<Lexis> lexis);

        void AddRange(List<Lexis> lexis);

        List<Lexis> FindWord(string value);
    }
}
