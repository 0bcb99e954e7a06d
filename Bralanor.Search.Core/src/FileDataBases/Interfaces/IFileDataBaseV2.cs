/*
 * File-backed row store, indexed by long id and enumerated as FileRowPositionInfo entries. Rows
 * are read from lists of positions, either returned as a list or handed to a map callback, and
 * written from FileRow or IndexDocument collections. The row and data streams can be fetched and
 * saved separately. Close takes an optional immediately flag, while Drop and Export round out the
 * lifecycle, Export passing row lists to a callback.
 */
namespace Bralanor.Search.Core.FileDataBases.Interfaces
{
    using Bralanor.Search.Core.Common.Entities;
    using Bralanor.Search.Core.Documents;
    using Bralanor.Search.Core.FileDataBases.Entities;
    using System;
    using System.Collections.Generic;
    using System.IO;

    internal interface IFileDataBaseV2 : IEnumerable<FileRowPositionInfo>
    {
        bool ContainsKey(long id);
        FileRowPositionInfo this[long id] { get; set; }
        IEnumerable<FileRowPositionInfo> Values { get; }
        List<FileRow> Read(List<FileRowPositionInfo> rowInfos);
        void Read(List<FileRowPositionInfo> rowInfos, Action<List<FileRow>> map);
        void ReadHeaders(int maxId);

        long MaxId { get; }

        long Count { get; }

        void Write(IList<FileRow> values);

        void Write(IndexDocument[] values);

        void Write(IList<IndexDocument> values);

        void Close(bool immediately = false);

        bool WasLoad();

        Stream GetRowsStream();

        Stream GetDataStream();

        void SaveRowsStream(Stream stream);

        void SaveDataStream(Stream stream);

        void Drop();

        void Export(Action<List<FileRow>> map);
    }
}
