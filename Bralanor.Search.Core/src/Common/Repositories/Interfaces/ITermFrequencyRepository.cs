/*
 * Store of TermFrequency records, fetched by word or by id; GetOrAdd takes a Term, and Save has
 * both a batch overload and a parameterless one.
 */
namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    using Bralanor.Search.Core.Common.Entities.Terms;
    using System.Collections.Generic;

    public interface ITermFrequencyRepository
    {
        void Save(IEnumerable<TermFrequency> items);

        TermFrequency Get(string word);

        TermFrequency Get(long id);

        TermFrequency GetOrAdd(Term wordForm);

        long GetCount();

        void Save();

        List<TermFrequency> GetAll();
    }
}
