/*
 * Body of the existence check; SearchService.IsExists treats a missing value as false.
 */
namespace Bralanor.Search.Core.Rest;

internal sealed class GetIsExistsResponse
{
    public bool IsExists { get; set; }
}
