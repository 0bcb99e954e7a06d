/*
 * Supplies the API host that SearchService constructors pass through TrimHost.
 */
namespace Bralanor.Search.Core.Rest;

public interface ISearchServiceSettings
{
    string ApiUrl { get; }
}
