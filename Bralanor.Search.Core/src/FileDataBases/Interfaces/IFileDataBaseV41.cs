/*
 * Declares the Task-based counterpart of the synchronous row store: header loading, reads, writes
 * and reindexing return tasks. Lookups through the indexer, Count, State and Close stay
 * synchronous, and ReadAsync takes either position infos or plain ids.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.FileDataBases.Entities;

namespace Bralanor.Search.Core.FileDataBases.Interfaces
{
    interface IFileDataBaseV41
    {
        bool ContainsKey(long id);
        FileRowPositionInfo this[long id] { get; set; }
        IEnumerable<FileRowPositionInfo> Values { get; }
        void Close(bool immediately = false);
        Task LoadHeadersAsync(int size);
        Task<List<FileRow>> ReadAsync(List<FileRowPositionInfo> rowInfos);
        Task ReadAsync(List<long> ids, Action<List<FileRow>> map);
        Task ReadAllAsync(Action<List<FileRow>> map);
        Task<byte[]> ReadBytesAllAsync();
        Task<List<FileRowInfo>> WriteAsync(List<FileRow> values);
        long Count { get; }
        Task ReindexAsync();
        FileDataBaseState State { get; }
    }
}
