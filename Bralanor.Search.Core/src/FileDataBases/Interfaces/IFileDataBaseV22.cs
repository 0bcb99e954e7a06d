/*
 * Declares an asynchronous file store of rows keyed by long ids. Position entries are looked up
 * through the indexer and passed as a list to ReadAsync to get FileRow objects. Rows or
 * IndexDocument batches are written back, and the rows and data parts move as two separate
 * streams.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.FileDataBases.Entities;

namespace Bralanor.Search.Core.FileDataBases.Interfaces
{
    /// <summary>
    /// Enumerating the store yields FileRowPositionInfo entries, the same element type that Values
    /// returns.
    /// </summary>
    interface IFileDataBaseV22 : IEnumerable<FileRowPositionInfo>
    {
        bool ContainsKey(long id);
        FileRowPositionInfo this[long id] { get; set; }
        IEnumerable<FileRowPositionInfo> Values { get; }
        Task<List<FileRow>> ReadAsync(List<FileRowPositionInfo> rowInfos);
        Task ReadAsync(List<FileRowPositionInfo> rowInfos, Action<List<FileRow>> map);
        Task ReadHeadersAsync(int maxId);
        long MaxId { get; }
        long Count { get; }
        Task WriteAsync(IList<FileRow> values);
        Task WriteAsync(IndexDocument[] values);
        Task WriteAsync(IList<IndexDocument> values);
        Task CloseAsync(bool immediately = false);
        bool WasLoad();

        Stream GetRowsStream();
        Stream GetDataStream();

        Task SaveRowsStreamAsync(Stream stream);
        Task SaveDataStreamAsync(Stream stream);
        Task DropAsync();
        Task ExportAsync(Action<List<FileRow>> map);
    }
}
