/*
 * Declares one asynchronous discovery run, with a flag choosing whether to scan ranges.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Api.Host.Cluster;

public interface IClusterDiscovery
{

    Task DiscoverAsync(bool scanRanges, CancellationToken cancellationToken);

}
