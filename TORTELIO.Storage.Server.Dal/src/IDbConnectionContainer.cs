/*
 * Disposable holder of a named IDbConnection.
 */
using System;
using System.Data;

namespace TORTELIO.Storage.Server.Dal
{
    public interface IDbConnectionContainer : IDisposable
    {
        string ConnectionName { get; }

        IDbConnection Connection { get; }
    }
}
