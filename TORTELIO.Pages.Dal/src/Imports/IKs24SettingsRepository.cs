using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Dal.Imports;

/// <summary>Reads system settings from a *legacy* SOLNOLIX database; no version-gated tables required.</summary>
public interface IKs24SettingsRepository
{
    /// <summary>
    /// <c>message_settings</c> as key/value for the requested keys.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> GetMessageSettingsAsync (
        string connectionString,
        IReadOnlyCollection<string> keys,
        CancellationToken cancellationToken = default);
}
