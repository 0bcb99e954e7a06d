/*
 * Known values for SearchDocumentRequest.Order, which is sent as OrderField.
 */
namespace Bralanor.Search.Core.Rest.Entities;

public static class SortOrderFields
{
    public const string Published = "PUBLISHED";
    public const string Timestamp = "TIMESTAMP";
    public const string Relevance = "RELEVANCE";
}
