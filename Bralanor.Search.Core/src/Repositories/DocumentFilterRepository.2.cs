/*
 * Records, per index name, which report ids each external id belongs to, with each index kept in
 * its own .ids file under a Filters subfolder of the index folder. DocumentFilterRepository maps
 * upper-cased index names to a FilterDocumentContainerRepository. On construction it starts a
 * background task that registers the files already on disk. Each FilterDocumentContainerRepository
 * loads its own file in the background into a dictionary of external id to report ids. It appends
 * only new pairs on Save and answers which requested external ids carry any requested report id.
 * Save in either class throws until its background load has finished.
 */
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.FileDataBases;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Repositories.Entities;
using Bralanor.Search.Core.Repositories.Entities.Filters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Bralanor.Search.Core.Repositories
{
    internal sealed class DocumentFilterRepository
    {
        private Dictionary<string, FilterDocumentContainerRepository> _dictionary;
        private Dictionary<string, string> _filterFiles;
        private readonly object _syncFile = new object();
        private readonly string _directory;
        private bool _isInit;

        public DocumentFilterRepository(ISearchServiceManagerSettings searchServiceFactorySettings)
            : this(searchServiceFactorySettings.IndexFolder)
        {
        }

        public DocumentFilterRepository(string folder)
        {
            // The folder is created up front so the background Load can list it and new filter
            // files can be written into it.
            _directory = Path.Combine(folder, "Filters");
            if (!Directory.Exists(_directory))
                Directory.CreateDirectory(_directory);
            _dictionary = new Dictionary<string, FilterDocumentContainerRepository>();
            // Load runs on a pool thread, so the constructor returns before existing files are
            // registered; this is why Save checks _isInit.
            Task.Factory.StartNew(Load);
        }

        private void Load()
        {
            lock (_syncFile)
            {
                var files = Directory.GetFiles(_directory, "*.ids");
                foreach (var file in files)
                {
                    // Keys are the upper-cased file name plus .ids, the same form GetFilter
                    // builds, so an index name finds its file whatever the case of the name on
                    // disk.
                    _dictionary[Path.GetFileNameWithoutExtension(file).ToUpperInvariant() + ".ids"] = new FilterDocumentContainerRepository(file);
                }

                _isInit = true;
            }
        }

        public void Save(List<DocumentFilter> items, string indexName)
        {
            if (_isInit == false)
                throw new InvalidOperationException(indexName + ".Ids is not ready");

            var filter = GetFilter(indexName);
            filter.Save(items);
        }

        private FilterDocumentContainerRepository GetFilter(string indexName)
        {
            // A null or empty index name yields null, which Get turns into an empty result.
            if (string.IsNullOrEmpty(indexName)) return null;
            FilterDocumentContainerRepository filter;
            lock (_syncFile)
            {
                // Lookup and creation share _syncFile with Load, so GetFilter waits while files
                // are being registered and each name gets one filter.
                var fileName = indexName.ToUpperInvariant() + ".ids";
                if (_dictionary.ContainsKey(fileName))
                {
                    filter = _dictionary[fileName];
                }
                else
                {
                    // A filter for a file that is not yet registered starts its own background
                    // load, and its Save throws until that load finishes.
                    filter = new FilterDocumentContainerRepository(Path.Combine(_directory, fileName));
                    _dictionary[fileName] = filter;
                }
            }

            return filter;
        }

        public bool ContainsKey(string externalId)
        {
            // Keys here are upper-cased file names ending in .ids; the argument is compared with
            // them as given.
            return _dictionary.ContainsKey(externalId);
        }

        public List<string> Get(DocumentFilterRequest request)
        {
            var documents = new List<string>(request.ExternalIds.Count);
            var container = GetFilter(request.IndexName);
            if (container == null) return documents;
            return container.Get(request);
        }
    }

    /// <summary>
    /// One filter file of 'ExternalId,ReportId' lines, held in memory as a container of report ids
    /// per external id.
    /// </summary>
    internal sealed class FilterDocumentContainerRepository
    {
        private readonly string _fileName;
        private Dictionary<string, ExternalIdIntContainer> _dictionary;
        private readonly object _sync = new object();
        private readonly object _syncFile = new object();
        private bool _isInit;

        public FilterDocumentContainerRepository(string fileName)
        {
            _fileName = fileName;
            _dictionary = new Dictionary<string, ExternalIdIntContainer>();
            Task.Factory.StartNew(Load);
        }

        private void Load()
        {
            lock (_syncFile)
            {
                // Lines that DocumentFilter.Deserialize cannot parse are mapped to null instead of
                // stopping the read.
                var items = FileBaseHelper.Read(_fileName, (s, id) =>
                {
                    try
                    {
                        return DocumentFilter.Deserialize(s);
                    }
                    catch
                    {
                        return null;
                    }
                });
                
                try
                {
                    _dictionary = new Dictionary<string, ExternalIdIntContainer>(items.Count);
                    // Items are added in parallel, but each addition runs under _sync, because a
                    // Dictionary allows only one writer at a time.
                    Parallel.ForEach(items, item =>
                    {
                        lock (_sync)
                        {
                            // For a new external id, Add creates the container without the report
                            // id, so the report id is added here; for a known id, Add has already
                            // added it.
                            var container = Add(item);
                            container.Add(item.ReportId);
                        }
                    });
                }
                catch (Exception)
                {
                    throw;
                }
            }
            // Set only when the load finishes without throwing; after a failed load, Save keeps
            // throwing.
            _isInit = true;
        }

        public void Save(List<DocumentFilter> items)
        {
            if (_isInit == false)
                throw new InvalidOperationException(_fileName + " is not ready");

            // Collects one line per pair not yet stored, so a repeated pair is written once.
            var sb = new System.Text.StringBuilder();
            foreach (var item in items)
            {
                ExternalIdIntContainer container;
                if (ContainsKey(item.ExternalId))
                {
                    lock (_sync)
                    {
                        container = _dictionary[item.ExternalId];
                    }
                }
                else
                {
                    lock (_sync)
                    {
                        // Checked again under _sync, so two callers racing on a new external id
                        // share one container.
                        if (!_dictionary.TryGetValue(item.ExternalId, out container))
                        {
                            container = new ExternalIdIntContainer(item.ExternalId);
                            _dictionary.Add(item.ExternalId, container);
                        }
                    }
                }


                // The result of container.Add decides whether the pair is written: only pairs it
                // reports as new reach the file.
                if (container.Add(item.ReportId))
                    sb.AppendLine($"{item.ExternalId},{item.ReportId}");
            }

            if (sb.Length > 0)
            {
                // The file write holds _syncFile, the same lock Load holds while reading the file.
                lock (_syncFile)
                {
                    FileBaseHelper.Save(sb.ToString(), _fileName, true);
                }
            }
        }

        public bool ContainsKey(string externalId)
        {
            return _dictionary.ContainsKey(externalId);
        }

        private ExternalIdIntContainer Add(DocumentFilter item)
        {
            var externalId = item.ExternalId;
            ExternalIdIntContainer container;
            if (!_dictionary.ContainsKey(externalId))
                lock (_sync)
                    if (!_dictionary.ContainsKey(externalId))
                    {
                        container = new ExternalIdIntContainer(externalId);
                        _dictionary.Add(externalId, container);
                    }
                    else
                    {
                        container = _dictionary[externalId];
                        container.Add(item.ReportId);
                    }
            else
            {
                container = _dictionary[externalId];
                container.Add(item.ReportId);
            }

            return container;
        }

        public List<string> Get(DocumentFilterRequest request)
        {
            // Returns each requested external id at most once, when its container holds any of the
            // requested report ids; ids with no container are left out. Example: ExternalIds [A,
            // B] and ReportIds [5, 7], where A holds {7} and B holds {3}, gives [A].
            var documents = new List<string>(request.ExternalIds.Count);
            foreach (var externalId in request.ExternalIds)
            {
                if (_dictionary.ContainsKey(externalId))
                {
                    var container = _dictionary[externalId];
                    foreach (var reportId in request.ReportIds)
                    {
                        if (container.Documents.Contains(reportId))
                        {
                            if (!documents.Contains(externalId))
                                documents.Add(externalId);
                            break;
                        }
                    }
                }
            }

            return documents;
        }
    }
}
