/*
 * Keeps the set of document ids that contain one term, stored as dictionary keys. It converts that
 * set to and from a "termId;id,id" text form and a packed form of 8-byte integers. Members that
 * take _lock hold it for their whole loop, including the lazy iterators, which keep it until
 * enumeration finishes or the enumerator is disposed. Count is refreshed to the number of stored
 * ids after each add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    public sealed class TermDocumentContainer
    {
        /// <summary>
        /// Used as a set, so only the keys matter. Values are null, except that the long[]
        /// constructor stores each id as its own value.
        /// </summary>
        private Dictionary<long, object> _documents; // long = DocumntId
        private readonly object _lock = new object();
        internal long _termId;
        public long TermId => _termId;

        /// <summary>
        /// Refreshed after every add so that it equals the number of distinct ids.
        /// </summary>
        public int Count;
        public TermDocumentContainer(long termId)
        {
            _termId = termId;
            _documents = new Dictionary<long, object>();
        }
        /// <summary>
        /// Expects the term id at index 0 and document ids after it. Duplicates collapse, so [7, 3,
        /// 3, 5] gives term 7 with Count 2.
        /// </summary>
        public TermDocumentContainer(long[] deserializedIds)
        {
            _termId = deserializedIds[0];
            var count = deserializedIds.Length;
            _documents = new Dictionary<long, object>(count);
            if (count > 1)
            {
                for (int i = 1; i < count; i++)
                {
                    var id = deserializedIds[i];
                    _documents[id] = id;
                }
                Count = _documents.Count;
            }
        }
        public double? Idf;

        public List<long> Documents
        {
            get
            {
                lock (_lock)
                {
                    // Returns a snapshot list, so callers can enumerate it without holding the
                    // lock.
                    return _documents.Keys.ToList();
                }
            }
        }

        /// <summary>
        /// The lock is taken on the first MoveNext and released when iteration ends or the
        /// enumerator is disposed, so a caller that stops early must dispose it, as foreach does.
        /// </summary>
        public IEnumerable<FindTermResultSingle> GetSingle()
        {
            lock (_lock)
            {
                foreach (var pair in _documents)
                {
                    yield return new FindTermResultSingle { TermId = TermId, DocumentId = pair.Key };
                }
            }
        }
        public FindTermResult[] Get()
        {
            lock (_lock)
            {
                // Each result starts with this term's id in a list of capacity 3, leaving room for
                // more term ids to be appended during merging. DocumentCount is the size of this
                // term's set, so 4 documents give DocumentCount 4 on every result.
                var count = _documents.Count;
                var results = new FindTermResult[count];
                var i = 0;
                foreach (var pair in _documents)
                {
                    results[i] = new FindTermResult
                    {
                        DocumentId = pair.Key,
                        TermIds = new List<long>(3) { TermId },
                        DocumentCount = count
                    };
                    i++;
                }
                return results;
            }
        }

        /// <summary>
        /// Yields the ids in this set that the other container also holds. Only this container's
        /// lock is taken; ContainsDoc reads the other container without locking.
        /// </summary>
        public IEnumerable<long> Intersect(TermDocumentContainer container)
        {
            lock (_lock)
            {
                foreach (var pair in _documents)
                {
                    if (container.ContainsDoc(pair.Key))
                    {
                        yield return pair.Key;
                    }
                }
            }
        }
        public IEnumerable<long> Intersect(TermDocumentContainer container, Func<long, bool> func)
        {
            lock (_lock)
            {
                foreach (var pair in _documents)
                {
                    var id = pair.Key;
                    // A null func yields nothing rather than every common id.
                    if (container.ContainsDoc(id) && func != null && func(id))
                    {
                        yield return id;
                    }
                }
            }
        }
        public IEnumerable<long> ForEach(Func<long, bool> func)
        {
            lock (_lock)
            {
                foreach (var pair in _documents)
                {
                    var id = pair.Key;
                    // A null func yields nothing rather than every id.
                    if (func != null && func(id))
                    {
                        yield return id;
                    }
                }
            }
        }
        public void ForEach(Action<long> func)
        {
            lock (_lock)
            {
                foreach (var pair in _documents)
                {
                    func(pair.Key);
                }
            }
        }

        /// <summary>
        /// Reads without taking the lock.
        /// </summary>
        public bool ContainsDoc(long id)
        {
            return _documents.ContainsKey(id);
        }
        /// <summary>
        /// Works like Add(List&lt;long&gt;) but without the lock, so the caller must keep other
        /// threads off this container while it runs.
        /// </summary>
        public void AddNoLock(IEnumerable<long> documentIds)
        {
            foreach (var id in documentIds)
            {
                if (!_documents.ContainsKey(id))
                {
                    _documents[id] = null;
                }
            }
            Count = _documents.Count;
        }
        public void Add(List<long> documentIds)
        {
            lock (_lock)
            {
                foreach (var id in documentIds)
                {
                    if (!_documents.ContainsKey(id))
                    {
                        _documents[id] = null;
                    }
                }
                Count = _documents.Count;
            }
        }
        /// <summary>
        /// Returns true only when the id was not already present.
        /// </summary>
        public bool Add(long documentId)
        {
            lock (_lock)
            {
                if (!_documents.ContainsKey(documentId))
                {
                    _documents.Add(documentId, null);
                    Count = _documents.Count;
                    return true;
                }
                return false;
            }
        }

        public string Serialize()
        {
            string serStr;
            lock (_lock)
            {
                // Produces termId;id,id, so term 7 with documents 3 and 5 gives "7;3,5".
                serStr = String.Join(",", _documents.Keys);
            }
            return $"{TermId};{serStr}";
        }
        /// <summary>
        /// Static form of the same layout that drops duplicate ids, so [3,3,5] for term 7 gives
        /// "7;3,5".
        /// </summary>
        public static string Serialize(long termId, List<long> documents)
        {
            var serStr = String.Join(",", documents.Distinct());
            return $"{termId};{serStr}";
        }
        /// <summary>
        /// Writes the term id and then each distinct document id as 8 bytes from BitConverter in
        /// platform byte order, so term 7 with documents 3 and 5 gives 24 bytes. The long[]
        /// constructor reads them back in the same order.
        /// </summary>
        public static byte[] SerializeBytes(long termId, List<long> documents)
        {
            var ids = new List<long>(documents.Count + 1);
            ids.Add(termId);
            ids.AddRange(documents.Distinct());

            var bytes = new List<byte>(ids.Count * 8);
            for (int i = 0; i < ids.Count; i++)
            {
                bytes.AddRange(BitConverter.GetBytes(ids[i]));
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// The array FileRowInfo.DeserializeUnsafe returns is read as the term id first, then the
        /// document ids.
        /// </summary>
        public static TermDocumentContainer DeserializeBytes(byte[] bytes)
        {
            return new TermDocumentContainer(FileDataBases.Entities.FileRowInfo.DeserializeUnsafe(bytes));
        }
        /// <summary>
        /// Merges the rows of one term: the group key is written once, then each row's bytes after
        /// its first 8 are appended, which drops every row's own leading id. Two 24-byte rows give
        /// 8 + 16 + 16 = 40 bytes.
        /// </summary>
        public static byte[] SerializeBytes(IGrouping<long, Common.Entities.FileRow> g)
        {
            var values = g.ToArray();
            var bytes = new List<byte>(values.Sum(x => x.bytes.Length));
            bytes.AddRange(BitConverter.GetBytes(g.Key));
            foreach (var fr in values)
            {
                bytes.AddRange(fr.bytes.Skip(8));
            }
            return bytes.ToArray();
        }
        /// <summary>
        /// Text counterpart of the byte merge: each row is decoded as UTF-8 and reduced to its part
        /// after the last ';'. Rows "7;3,5" and "7;9" under key 7 give "7;3,5,9".
        /// </summary>
        public static string Serialize(IGrouping<long, Common.Entities.FileRow> g)
        {
            return g.Key.ToString() + ";" + String.Join(",", g.Select(x => DeserializeStr2(Encoding.UTF8.GetString(x.bytes))));
        }
        public static TermDocumentContainer Deserialize(string value)
        {
            // Splitting on both ',' and ';' with empty entries removed leaves the term id first
            // and the document ids after it; Add then drops duplicates.
            var values = value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var container = new TermDocumentContainer(values[0].FastParseUnsigInt64());
            if (values.Length > 1)
            {
                var ids = new List<long>(values.Length - 1);
                for (int i = 1; i < values.Length; i++)
                {
                    var id = values[i].FastParseUnsigInt64();
                    ids.Add(id);
                }
                container.Add(ids);
            }
            return container;
        }
        public static string[] DeserializeStr(string value)
        {
            return value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns the last ';'-separated part, so "7;3,5" gives "3,5"; input that splits into no
        /// parts gives String.Empty.
        /// </summary>
        public static string DeserializeStr2(string value)
        {
            var values = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            if (!values.FastAny())
            {
                return String.Empty;
            }
            return values.Last();
        }
    }
}
