/*
 * Upper-case string names of the Published, Timestamp and Relevance sort fields.
 */
namespace Bralanor.Search.Core.Documents
{
    public static class SortOrderFields
    {
        public const string Published = "PUBLISHED";

        public const string Timestamp = "TIMESTAMP";

        public const string Relevance = "RELEVANCE";
    }
}
