/*
 * Index lifecycle states. Json.NET reads numbers by position, so reordering the members changes
 * their meaning.
 */
namespace Bralanor.Search.Core.Rest.Entities;

public enum IndexState
{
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
    Converting
}
