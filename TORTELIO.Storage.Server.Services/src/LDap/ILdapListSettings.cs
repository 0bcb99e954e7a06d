using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.LDap
{
    /// <summary>
    /// Directory servers from the settings file.
    /// </summary>
    public interface ILdapListSettings
    {
        List<LdapSettings> List { get; }
    }
}
