/*
 * Keeps, for each external id, a container of the report ids it is linked to, loaded from and
 * added to a text file of "externalId,reportId" lines. The constructor starts loading on a
 * background task, and Save throws InvalidOperationException until that load has finished. Save
 * records pairs in memory and writes to the file only those the container accepts. Get answers
 * which requested external ids are linked to any requested report id. Dictionary changes go
 * through _sync, while _syncFile keeps loading and file writes apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.Helpers;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;

namespace Bralanor.Search.Core.Repositories
{
  using System.Text;
  using System.Threading.Tasks;

  internal sealed class FilterDocumentContainerRepository
    {
        private readonly string _fileName;
        private Dictionary<string, ExternalIdIntContainer> _dictionary;
        /// <summary>
        /// Set only at the end of Load, and checked by Save.
        /// </summary>
        private bool _isInit = false;
        private readonly object _sync = new object();
        private readonly object _syncFile = new object();
        public FilterDocumentContainerRepository(string fileName)
        {
            _fileName = fileName;
            _dictionary = new Dictionary<string, ExternalIdIntContainer>();
            // Load runs asynchronously, so Save can be used only once Load has set _isInit.
            Task.Factory.StartNew(Load);
        }

        private void Load()
        {
            lock (this._syncFile)
            {
                // A line that fails to parse yields null from this callback instead of throwing.
                var files = FileBaseHelper.Read(_fileName, (s, l) =>
                {
                    try
                    {
                        return DocumentFilter.Deserialize(s);
                    }
                    catch
                    {
                    }
                    return null;
                });
                try
                {
                    // The dictionary is replaced by a fresh one sized to the number of records
                    // read.
                    this._dictionary = new Dictionary<string, ExternalIdIntContainer>(files.Count);
                    Parallel.ForEach(files, item =>
                    {
                        // Parallel items are serialized by _sync because Dictionary does not
                        // support concurrent writes.
                        lock (this._sync)
                        {
                            // For a new key, Add returns an empty container, so the report id is
                            // added here. For an existing key, Add has already added it, and this
                            // call adds it again.
                            this.Add(item).Add(item.ReportId);
                        }
                    });
                }
                catch
                {
                    throw;
                }
            }

            this._isInit = true;
        }

        public void Save(List<DocumentFilter> items)
        {
            if (!_isInit)
            {
                throw new InvalidOperationException(_fileName + " is not ready");
            }
            var str = new StringBuilder();
            ExternalIdIntContainer container;
            foreach (var item in items)
            {
                // The first check is outside the lock. The lookup is repeated under _sync before a
                // container is created, so two callers cannot both add the same key.
                if (!ContainsKey(item.ExternalId))
                {
                    // Entering _sync again inside Add does not block, because C# locks are
                    // re-entrant for the same thread.
                    lock (this._sync)
                    {
                        if (!this._dictionary.TryGetValue(item.ExternalId, out container))
                            container = this.Add(item);
                    }
                }
                else
                {
                    lock (this._sync)
                    {
                        container = this._dictionary[item.ExternalId];
                    }
                }
                // Only pairs for which the container's Add returns true are queued for the file.
                if (container.Add(item.ReportId))
                {
                    // Uses the same "externalId,reportId" format that DocumentFilter.Deserialize
                    // reads at load.
                    str.AppendLine($"{item.ExternalId},{item.ReportId}");
                }
            }
            if (str.Length > 0)
            {
                // Runs under _syncFile so a write cannot interleave with Load reading the file.
                lock (this._syncFile)
                    FileBaseHelper.Save(str.ToString(), this._fileName, true);
            }
        }

        public bool ContainsKey(string externalId)
        {
            return this._dictionary.ContainsKey(externalId);
        }

        /// <summary>Добавления значения словаря</summary>
        private ExternalIdIntContainer Add(DocumentFilter item)
        {
            var key = item.ExternalId;
            ExternalIdIntContainer value;

            // Double-checked: the key is tested again under _sync. A newly created container is
            // returned empty, while an existing one gets item.ReportId added before it is
            // returned.
            if (!this._dictionary.ContainsKey(key))
                lock (this._sync)
                {
                    if (!this._dictionary.ContainsKey(key))
                    {
                        value = new ExternalIdIntContainer(key);
                        this._dictionary.Add(key, value);
                    }
                    else
                    {
                        value = this._dictionary[key];
                        value.Add(item.ReportId);
                    }
                }
            else
            {
                value = this._dictionary[key];
                value.Add(item.ReportId);
            }

            return value;
        }

        /// <summary>
        /// Example: ExternalIds [a, b] and ReportIds [1, 2], where a holds 2 and b holds neither,
        /// returns [a]. Each id appears at most once, in request order, and both lists must be
        /// non-null.
        /// </summary>
        public List<string> Get(DocumentFilterRequest request)
        {
            var result = new List<string>(request.ExternalIds.Count);

            foreach (var externalId in request.ExternalIds)
            {
                if (this._dictionary.ContainsKey(externalId))
                {
                    var container = this._dictionary[externalId];
                    foreach (var reportId in request.ReportIds)
                    {
                        if (container.Documents.Contains(reportId))
                        {
                            if (!result.Contains(externalId))
                            {
                                result.Add(externalId);
                                break;
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
