using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace TORTELIO.Storage.Dal.Postgre.Impl
{
    /// <summary>
    /// Hands out open PostgreSQL connections by connection name (see ConstsRepositories); the
    /// caller owns and disposes each connection.
    /// </summary>
    public interface IConnectionProvider
    {
        NpgsqlConnection GetConnection(string connectionName);

        Task<NpgsqlConnection> GetConnectionAsync(string connectionName, CancellationToken cancellationToken);
    }
}
