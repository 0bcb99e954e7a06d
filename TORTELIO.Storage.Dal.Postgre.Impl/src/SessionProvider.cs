/*
 * Gives each unit of work one open connection per connection name, so repository calls handed the
 * same session share connections rather than each opening their own. A connection is opened
 * through the connection provider only when its name is first asked for, and later calls get the
 * same container back.
 */
using System.Collections.Generic;
using System.Data;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl
{
    /// <summary>
    /// Each session opens one connection per connection name on first use and shares it with every
    /// repository call that is given the session; disposing the session closes them.
    /// </summary>
    public sealed class SessionProvider : ISessionProvider
    {
        private readonly IConnectionProvider _connectionProvider;

        public SessionProvider(IConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
        }

        public ISessionContext Get()
        {
            // Each call returns a new, empty session; sessions never share connections.
            return new SessionContext(_connectionProvider);
        }

        private sealed class SessionContext : ISessionContext
        {
            private readonly IConnectionProvider _connectionProvider;
            private readonly Dictionary<string, DbConnectionContainer> _containers = new Dictionary<string, DbConnectionContainer>();

            public SessionContext(IConnectionProvider connectionProvider)
            {
                _connectionProvider = connectionProvider;
            }

            public IDbConnectionContainer Get(string name)
            {
                // The lock ensures that two threads asking for the same name get one connection.
                // The connection is opened while the lock is held, so requests for other names
                // wait meanwhile.
                lock (_containers)
                {
                    if (!_containers.TryGetValue(name, out var container))
                    {
                        container = new DbConnectionContainer(name, _connectionProvider.GetConnection(name));
                        _containers.Add(name, container);
                    }
                    return container;
                }
            }

            public void Dispose()
            {
                lock (_containers)
                {
                    foreach (var container in _containers.Values)
                        container.Dispose();
                    // Clearing the cache means a Get after Dispose opens fresh connections instead
                    // of returning closed ones.
                    _containers.Clear();
                }
            }
        }

        private sealed class DbConnectionContainer : IDbConnectionContainer
        {
            public DbConnectionContainer(string connectionName, IDbConnection connection)
            {
                ConnectionName = connectionName;
                Connection = connection;
            }

            public string ConnectionName { get; }

            public IDbConnection Connection { get; }

            public void Dispose()
            {
                // The container owns the connection it was given.
                Connection.Dispose();
            }
        }
    }
}
