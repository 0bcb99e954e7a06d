using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bralanor.Search.Core.Common.Entities;
using Bralanor.Search.Core.Common.Interfaces;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Repositories.Entities;

namespace Bralanor.Search.Core.Helpers
{
    /// <summary>
    /// The stored forms of documents and fields of the file indexes: the short text form of a
    /// document (IndexDocumentData), 20-byte field terms, filter fields and shard keys.
    /// </summary>
    internal static class DocumentExtensions
    {
        /// <summary>
        /// One document holding the text in a field "Text"; without an external id it gets a new
        /// one.
        /// </summary>
        public static IndexDocument[] Create(string text, string externalId)
        {
            var document = new IndexDocument(externalId ?? Guid.NewGuid().ToString());
            document.Add(new IndexField("Text", text));
            return new[] { document };
        }

        public static string SerializeShortBytes(this IndexDocument document) => new IndexDocumentData(document).Serialize();

        public static IndexDocument MapFromShort(this string value) => Map(value, true);

        /// <summary>
        /// The document of a short text form; without withTerms its fields come back without
        /// terms, to be tokenized again.
        /// </summary>
        public static IndexDocument Map(this string value, bool withTerms)
        {
            var data = IndexDocumentData.Deserialize(value);
            var document = new IndexDocument(data.ExternalId, data.Id, data.Timestamp, data.Published, data.Type);
            foreach (var field in data.F)
            {
                var indexField = ToField(field);
                if (!withTerms)
                    indexField._terms = null;
                document.Add(indexField);
            }
            foreach (var filter in data.FilterFields ?? new List<FilterField>())
                document.Add(filter);
            return document;
        }

        /// <summary>
        /// The documents of stored rows; a row that cannot be read is logged and skipped.
        /// </summary>
        public static List<IndexDocument> Map(this IEnumerable<FileRow> rows, bool withTerms = true, ILocalLogger localLogger = null)
        {
            var result = new List<IndexDocument>();
            foreach (var row in rows)
            {
                if (row?.bytes == null || row.bytes.Length == 0)
                    continue;
                try
                {
                    var document = Encoding.UTF8.GetString(row.bytes).Map(withTerms);
                    if (document._id == 0)
                        document._id = row.id;
                    result.Add(document);
                }
                catch (Exception exception)
                {
                    localLogger?.Error($"Cannot read document row {row.id}: {exception.Message}", exception);
                }
            }
            return result;
        }

        public static IndexField DeserializeFieldFromShort(this string value) => ToField(IndexFieldData.Deserialize(value));

        /// <summary>
        /// [type(1)][name length(4)][name UTF-8][value bytes of FilterField.GetBytes].
        /// </summary>
        public static byte[] SerializeShortBytes(this FilterField field)
        {
            var name = Encoding.UTF8.GetBytes(field.Name ?? string.Empty);
            var value = field.GetBytes();
            var result = new byte[5 + name.Length + value.Length];
            result[0] = (byte)field.Type;
            BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(1), name.Length);
            name.CopyTo(result, 5);
            value.CopyTo(result, 5 + name.Length);
            return result;
        }

        /// <summary>
        /// The filter field of the Base64 text of SerializeShortBytes; null for an unknown type.
        /// </summary>
        public static FilterField DeserializeFilterFieldFromShort(this string value)
        {
            var bytes = Convert.FromBase64String(value);
            var length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(1));
            var name = Encoding.UTF8.GetString(bytes, 5, length);
            var data = bytes.AsSpan(5 + length);
            switch ((FilterValueType)bytes[0])
            {
                case FilterValueType.Int32:
                    return new FilterField<int>(name, BitConverter.ToInt32(data));
                case FilterValueType.Int64:
                    return new FilterField<long>(name, BitConverter.ToInt64(data));
                case FilterValueType.DateTime:
                    return new FilterField<DateTime>(name, new DateTime(BitConverter.ToInt64(data)));
                case FilterValueType.Float:
                    return new FilterField<float>(name, BitConverter.ToSingle(data));
                case FilterValueType.Double:
                    return new FilterField<double>(name, BitConverter.ToDouble(data));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Loads the field's terms from their 20-byte entries and drops the bytes.
        /// </summary>
        public static void DeserializeFieldFromBytes(this byte[] bytes, IndexField field)
        {
            field._bytes = null;
            field.LoadSerializedTerms(bytes, 0, bytes.Length / 20);
        }

        /// <summary>
        /// Little-endian [termId(8)][position(4)][startIndex(4)][length(4)] in a buffer of size
        /// bytes, as IndexField.LoadSerializedTerms reads it.
        /// </summary>
        public static byte[] GetBytesFast(this IndexFieldTermInternal term, int size)
        {
            var bytes = new byte[Math.Max(size, 20)];
            BinaryPrimitives.WriteInt64LittleEndian(bytes, term.TermId);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), term.Position);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), term.StartIndex);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), term.Length);
            return bytes;
        }

        /// <summary>
        /// Lower-case hex of the bytes, as a hash string.
        /// </summary>
        public static string ToStr(this byte[] bytes) => Convert.ToHexStringLower(bytes);

        /// <summary>
        /// The shard key of a hash string: its first length characters.
        /// </summary>
        public static string GetShardIndex(this string hash, int length) => hash.Substring(0, Math.Min(length, hash.Length));

        public static string GetShardIndex(this IndexDocument document, int length) => document.Hash.GetShardIndex(length);

        private static IndexField ToField(IndexFieldData data)
        {
            var field = new IndexField(data.Name, data.Value);
            if (data.Terms != null)
            {
                field._terms = data.Terms.Select(x => new IndexFieldTerm
                {
                    _termId = x.Id,
                    _position = x.Position,
                    _startIndex = x.StartIndex,
                    _length = (ushort)x.Len
                }).ToArray();
            }
            return field;
        }
    }
}
