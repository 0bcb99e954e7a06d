/*
 * Sort direction, serialized under the JSON name Order by SearchDocumentRequest.
 */
namespace Bralanor.Search.Core.Rest.Entities;

public enum SortDirection
{
    Asc,
    Desc
}
