/*
 * Enumerates lexical categories, from parts of speech to names, surnames and countries.
 */
namespace Bralanor.Search.Core.Common.Entities
{
    public enum LexisType
    {
        Word,
        Adjective,
        Adverb,
        Verb,
        Pronomen,
        Names,
        LastNames,
        Country,
        Noun
    }
}
