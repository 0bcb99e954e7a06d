/*
 * Exposes a read-only current directory setting for implementations to supply.
 */
namespace Bralanor.Search.Core.Common
{
    public interface IDefaultSettings
    {
        string CurrentDirectory { get; }
    }
}
