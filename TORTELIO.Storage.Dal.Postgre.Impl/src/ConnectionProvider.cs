/*
 * Turns a connection name into an open Npgsql connection by looking up its string in the
 * configuration's ConnectionStrings section. The sync and async methods differ only in how they
 * open. Each call creates a new connection that the caller owns and must dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace TORTELIO.Storage.Dal.Postgre.Impl
{
    /// <summary>
    /// Reads the connection string of each connection name from the host configuration
    /// (ConnectionStrings:&lt;name&gt;) and opens a new pooled connection for every call.
    /// </summary>
    public sealed class ConnectionProvider : IConnectionProvider
    {
        private readonly IConfiguration _configuration;

        public ConnectionProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public NpgsqlConnection GetConnection(string connectionName)
        {
            var connection = new NpgsqlConnection(GetConnectionString(connectionName));
            // The connection is opened here, so callers can run commands at once; an unreachable
            // server throws before anything is returned.
            connection.Open();
            return connection;
        }

        public async Task<NpgsqlConnection> GetConnectionAsync(string connectionName, CancellationToken cancellationToken)
        {
            var connection = new NpgsqlConnection(GetConnectionString(connectionName));
            await connection.OpenAsync(cancellationToken);
            return connection;
        }

        private string GetConnectionString(string connectionName)
        {
            var connectionString = _configuration.GetConnectionString(connectionName);
            // A missing key and an empty value both fail early, with the name in the message,
            // rather than causing a later error inside Npgsql.
            if (string.IsNullOrEmpty(connectionString))
                throw new InvalidOperationException($"Connection string ConnectionStrings:{connectionName} is not configured.");
            return connectionString;
        }
    }
}
