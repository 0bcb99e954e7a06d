/*
 * Wraps a storage-server User; IsEmpty is true exactly when no user is set.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Dialogs.Service.Models;

public sealed class Ks24Credentials
{
    public User User { get; set; }

    public bool IsEmpty => User == null;
}
