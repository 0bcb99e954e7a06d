/*
 * Declares a synchronous file store of rows keyed by long ids. Position entries are looked up
 * through the indexer, rows are read by position info or by id, and Write returns a FileRowInfo
 * list for the rows it wrote.
 */
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.FileDataBases.Entities;

namespace Bralanor.Search.Core.FileDataBases.Interfaces
{
    interface IFileDataBaseV4
    {
        bool ContainsKey(long id);
        FileRowPositionInfo this[long id] { get; set; }
        IEnumerable<FileRowPositionInfo> Values { get; }
        void Close(bool immediately = false);
        void LoadHeaders(int size);
        List<FileRow> Read(List<FileRowPositionInfo> rowInfos);
        void Read(List<long> ids, Action<List<FileRow>> map);
        void ReadAll(Action<List<FileRow>> map);
        byte[] ReadBytesAll();
        List<FileRowInfo> Write(List<FileRow> values);
        long Count { get; }
        void Reindex();
        FileDataBaseState State { get; }
    }
}
