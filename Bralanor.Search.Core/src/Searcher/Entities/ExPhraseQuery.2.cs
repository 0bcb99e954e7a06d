/*
 * Phrase query subtype that adds no members and passes field and text straight to PhraseQuery.
 */
namespace Bralanor.Search.Core.Searcher.Entities
{
    public class ExPhraseQuery : PhraseQuery
    {
        public ExPhraseQuery(string field, string text)
            : base(field, text)
        {
        }
    }
}
