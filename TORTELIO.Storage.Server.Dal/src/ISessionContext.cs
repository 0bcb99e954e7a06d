/*
 * Disposable session that hands out connection containers by name.
 */
using System;

namespace TORTELIO.Storage.Server.Dal
{
    public interface ISessionContext : IDisposable
    {
        IDbConnectionContainer Get(string name);
    }
}
