namespace Bralanor.Search.Core.Repositories.Entities
{
    /// <summary>
    /// состояние жизненного цикла индекса.
    /// </summary>
    public enum IndexState
    {
        /// <summary>
        /// Each index moves through these states. Only Ready means it can serve searches; Error
        /// goes together with ErrorMessage.
        /// </summary>
        Empty,
        Close,
        Error,
        Start,
        StartMapFromDisk,
        LoadIndex,
        ReadRowsDisk,
        ReadyForWrite,
        Reindex,
        TempLoad,
        Init,
        MapFromDisk,
        Ready,
        Delete,
        Sync,
        ClearMemory,
        StartDrop,
    }
}
