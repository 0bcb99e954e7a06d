/*
 * Term lookup service: finds term matches in text, optionally with correction, returns synonyms,
 * and reads per-main-form frequencies and totals.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    using System.Collections.Generic;
    using Bralanor.Search.Core.Common.Entities.Terms;

    public interface ITermService
    {
        List<TermMatchFound> Get(string text);

        List<TermMatchFound> Get(string text, bool correction);

        TermFrequency GetTermFrequency(string mainForm);

        List<TermMatchFound> GetSynonyms(string text);

        long GetCount();

        List<TermFrequency> GetAll();
    }
}
