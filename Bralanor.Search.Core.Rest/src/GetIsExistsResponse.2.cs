/*
 * Shape of the isExists reply that SearchService.IsExists reads; it is internal to this assembly.
 */
namespace Bralanor.Search.Core.Rest
{
    internal sealed class GetIsExistsResponse
    {
        public bool IsExists { get; set; }
    }
}
