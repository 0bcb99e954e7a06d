namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    /// <summary>
    /// A term repository that counts its changes, so caches built over it can tell when they are
    /// stale.
    /// </summary>
    public interface ITermVersion
    {
        long TermVersion { get; }
    }
}
