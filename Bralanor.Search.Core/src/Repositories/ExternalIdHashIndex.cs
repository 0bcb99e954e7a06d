using System;
using System.Collections.Generic;
using System.IO;
using Bralanor.Search.Core.Indexes.Segments;

namespace Bralanor.Search.Core.Repositories
{
    /// <summary>
    /// On-disk index from the hash of an external id to the document ids stored under it, file
    /// "{name}.exhidx" of 16-byte records [hash(8) id(8)]. It is loaded into memory on open;
    /// added pairs are appended to the file by Flush. Hashes can collide, so callers check the
    /// ids they get back.
    /// </summary>
    internal sealed class ExternalIdHashIndex : IDisposable
    {
        private readonly string _path;
        private readonly object _sync = new object();
        private readonly Dictionary<ulong, List<long>> _ids = new Dictionary<ulong, List<long>>();
        private readonly List<(ulong Hash, long Id)> _pending = new List<(ulong Hash, long Id)>();

        private ExternalIdHashIndex(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The highest document id in the index, -1 when it is empty.
        /// </summary>
        public long MaxId { get; private set; } = -1;

        public static ulong Hash(string externalId) => ExternalIdHash.Compute(externalId ?? string.Empty);

        public static bool Exists(string folder, string name) => File.Exists(GetPath(folder, name));

        public static void Create(string folder, string name, List<(ulong Hash, long Id)> records)
        {
            var path = GetPath(folder, name);
            var temp = path + ".tmp";
            using (var writer = new BinaryWriter(new FileStream(temp, FileMode.Create, FileAccess.Write)))
            {
                foreach (var (hash, id) in records)
                {
                    writer.Write(hash);
                    writer.Write(id);
                }
            }
            File.Move(temp, path, true);
        }

        public static ExternalIdHashIndex Open(string folder, string name)
        {
            var index = new ExternalIdHashIndex(GetPath(folder, name));
            using (var reader = new BinaryReader(new FileStream(index._path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // A record cut off at the end of the file is ignored.
                for (var i = reader.BaseStream.Length / 16; i > 0; i--)
                    index.AddLocal(reader.ReadUInt64(), reader.ReadInt64());
            }
            return index;
        }

        public void Add(ulong hash, long id)
        {
            lock (_sync)
            {
                AddLocal(hash, id);
                _pending.Add((hash, id));
            }
        }

        public void Find(ulong hash, List<long> output)
        {
            lock (_sync)
            {
                if (_ids.TryGetValue(hash, out var ids))
                    output.AddRange(ids);
            }
        }

        public void Flush()
        {
            lock (_sync)
            {
                if (_pending.Count == 0)
                    return;
                using (var writer = new BinaryWriter(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read)))
                {
                    foreach (var (hash, id) in _pending)
                    {
                        writer.Write(hash);
                        writer.Write(id);
                    }
                }
                _pending.Clear();
            }
        }

        public void Dispose()
        {
            Flush();
        }

        private void AddLocal(ulong hash, long id)
        {
            if (!_ids.TryGetValue(hash, out var ids))
                _ids[hash] = ids = new List<long>(1);
            if (!ids.Contains(id))
                ids.Add(id);
            MaxId = Math.Max(MaxId, id);
        }

        private static string GetPath(string folder, string name) => Path.Combine(folder, name + ".exhidx");
    }
}
