/*
 * Resolves objects by type and name, untyped or through a generic overload.
 */
using System;

namespace TORTELIO.Storage.Server.Common.Utilities
{
    public interface ILocalContainer
    {
        object Resolve(Type type, string name);

        TType Resolve<TType>(string name);
    }
}
