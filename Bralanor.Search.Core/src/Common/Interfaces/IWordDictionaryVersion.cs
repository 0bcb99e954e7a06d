namespace Bralanor.Search.Core.Common.Interfaces
{
    /// <summary>
    /// A word dictionary that counts its new entries, so caches built over it can tell when they
    /// are stale.
    /// </summary>
    public interface IWordDictionaryVersion
    {
        int WordVersion { get; }
    }
}
