/*
 * Keeps this node's persistent cluster state in node.json inside the data folder. Load reads it
 * and Save writes it, and one lock serialises both within an instance.
 */
using System;
using System.IO;
using System.Text.Json;
using Bralanor.Search.Api.Host.Cluster.Entities;

namespace Bralanor.Search.Api.Host.Cluster
{
    public sealed class ClusterLocalDb : IClusterLocalDb
    {
        private const string FileName = "node.json";
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions { WriteIndented = true };
        private readonly string _path;
        private readonly object _sync = new object();

        public ClusterLocalDb(ClusterSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            _path = Path.Combine(settings.DataFolder, FileName);
        }

        public ClusterLocalState Load()
        {
            lock (_sync)
            {
                if (!File.Exists(_path))
                {
                    // A missing file yields a fresh random node id that is not written to disk.
                    // Each call returns a new id until Save persists one.
                    return new ClusterLocalState { NodeId = Guid.NewGuid().ToString("N"), Voters = new System.Collections.Generic.List<string>() };
                }

                var state = JsonSerializer.Deserialize<ClusterLocalState>(File.ReadAllBytes(_path), _options);
                // A file that deserialises to null or has no node id is treated as damaged rather
                // than replaced with a new identity.
                if (string.IsNullOrEmpty(state?.NodeId))
                    throw new InvalidOperationException("Cluster state file is damaged: " + _path);

                state.Voters ??= new System.Collections.Generic.List<string>();
                return state;
            }
        }

        public void Save(ClusterLocalState state)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));

            lock (_sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));

                // replace the file at once so a crash keeps the previous identity
                var tmp = _path + ".tmp";
                var bytes = JsonSerializer.SerializeToUtf8Bytes(state, _options);
                using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the rename, so the file that
                    // replaces node.json already holds the whole content.
                    stream.Flush(true);
                }

                File.Move(tmp, _path, overwrite: true);
            }
        }
    }
}
