/*
 * Exposes the application domain's base directory, read once at construction, as CurrentDirectory.
 */
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common;

public sealed class DefaultSettings : IDefaultSettings
{
    public DefaultSettings()
    {
        CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
    }

    public string CurrentDirectory { get; }
}
