/*
 * Supplies the base URL that the SearchService constructors taking these settings use as the host.
 */
namespace Bralanor.Search.Core.Rest
{
    public interface ISearchServiceSettings
    {
        string ApiUrl { get; }
    }
}
