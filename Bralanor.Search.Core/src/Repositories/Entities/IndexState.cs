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

        /// <summary>
        /// Names the indexes compare their state with. Each stands for the stage above that it
        /// names, so the numbers sent to clients stay the same.
        /// </summary>
        NotLoaded = Empty,
        Unloaded = Close,
        Opening = LoadIndex,
        L1ImportRows = LoadIndex,
        FillDocumentDictionary = StartMapFromDisk,
        FirstSyncStart = ReadyForWrite,
        Ready2 = Ready,
    }
}
