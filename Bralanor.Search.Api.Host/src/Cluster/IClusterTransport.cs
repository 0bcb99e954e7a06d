/*
 * Calls another node by address and path, sending a request and reading back a typed response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// Authenticated HTTP transport between cluster nodes (static address).
/// </summary>
public interface IClusterTransport
{
    /// <summary>
    /// TResponse must be a reference type, so the call can return null in place of a response.
    /// </summary>
    Task<TResponse?> SendAsync<TRequest, TResponse>(string address, string path, TRequest request, CancellationToken cancellationToken)
        where TResponse : class;

    /// <summary>
    /// This overload also takes a timeout for the single call.
    /// </summary>
    Task<TResponse?> SendAsync<TRequest, TResponse>(string address, string path, TRequest request, TimeSpan timeout, CancellationToken cancellationToken)
        where TResponse : class;
}
