using System.Data;
using Npgsql;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl
{
    /// <summary>
    /// Base of the PostgreSQL repositories: GetConnection hands back an open connection the caller
    /// disposes. With a session the connection is the session's, wrapped so that the caller's
    /// dispose leaves it open for the rest of the session.
    /// </summary>
    public abstract class RepositoryBase
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly string _connectionName;

        protected RepositoryBase(IConnectionProvider connectionProvider, string connectionName)
        {
            _connectionProvider = connectionProvider;
            _connectionName = connectionName;
        }

        protected IDbConnection GetConnection(ISessionContext sessionContext = null)
        {
            if (sessionContext == null)
                return _connectionProvider.GetConnection(_connectionName);
            return new SessionConnection(sessionContext.Get(_connectionName).Connection);
        }

        protected NpgsqlConnection GetUnderlyingPgConnection(IDbConnection connection)
        {
            return (NpgsqlConnection)(connection is SessionConnection session ? session.Inner : connection);
        }

        private sealed class SessionConnection : IDbConnection
        {
            public SessionConnection(IDbConnection inner)
            {
                Inner = inner;
            }

            public IDbConnection Inner { get; }

            public string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
            public int ConnectionTimeout => Inner.ConnectionTimeout;
            public string Database => Inner.Database;
            public ConnectionState State => Inner.State;

            public IDbTransaction BeginTransaction() => Inner.BeginTransaction();
            public IDbTransaction BeginTransaction(IsolationLevel il) => Inner.BeginTransaction(il);
            public void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
            public IDbCommand CreateCommand() => Inner.CreateCommand();
            public void Open() => Inner.Open();

            // The session owns the connection: closing or disposing this view leaves it open.
            public void Close()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
