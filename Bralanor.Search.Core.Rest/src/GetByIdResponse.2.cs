/*
 * Reply of SearchService.GetByIds; after deserializing, the service fills IndexName from the
 * request.
 */
namespace Bralanor.Search.Core.Rest
{
    public sealed class GetByIdResponse
    {
        public string[] Ids { get; set; }
        
        public string IndexName { get; set; }
    }
}
