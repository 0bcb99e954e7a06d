/*
 * Stores WordInfo records by word: lookup, existence check, enumeration of all, single add and
 * batch save.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Entities;

namespace Bralanor.Search.Core.Common.Interfaces
{
    public interface IWordInfoService
    {
        IEnumerable<WordInfo> Get();

        WordInfo Get(string word);

        bool ContainsKey(string word);

        void Save(List<WordInfo> items);
        void Add(WordInfo wi);
    }
}
