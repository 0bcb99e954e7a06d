/*
 * Default is an alias of MUST, so both equal 0 and default(Occur) is MUST.
 */
namespace Bralanor.Search.Core.Searcher.Entities
{
    public enum Occur
    {
        MUST,
        SHOULD,
        MUST_NOT,
        Default=MUST
    }
}
