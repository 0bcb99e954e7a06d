/*
 * Two durability choices; Sync is 0 and therefore the default value.
 */
namespace Bralanor.Search.Core.Indexes
{
    public enum TempDurability
    {
        Sync,
        Async
    }
}
