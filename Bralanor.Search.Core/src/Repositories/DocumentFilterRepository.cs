/*
 * Keeps one FilterDocumentContainerRepository per index name, each backed by a ".ids" file in a
 * Filters folder under the index folder. The constructor creates that folder and starts Load on a
 * background task; Load registers every existing file under its upper-cased file name. Save throws
 * until Load has finished, while Get can run earlier because GetFilter creates missing entries on
 * demand. Load and GetFilter both use _syncFile for the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Repositories.Entities.Filters;

namespace Bralanor.Search.Core.Repositories
{
    internal sealed class DocumentFilterRepository
    {
        private Dictionary<string, FilterDocumentContainerRepository> _dictionary;
        private Dictionary<string, string> _filterFiles;
        private readonly string _directory;
        private bool _isInit;

        public DocumentFilterRepository(ISearchServiceManagerSettings searchServiceFactorySettings)
            : this(searchServiceFactorySettings.IndexFolder)
        {
        }

        public DocumentFilterRepository(string folder)
        {
            const string name = "Filters";
            _directory = Path.Combine(folder, name);
            if (!Directory.Exists(_directory))
            {
                Directory.CreateDirectory(_directory);
            }

            _dictionary = new Dictionary<string, FilterDocumentContainerRepository>();

            // The task is not awaited, so the constructor returns before the files are registered;
            // _isInit marks when that is done.
            Task.Factory.StartNew(Load);
        }

        private readonly object _syncFile = new object();

        private void Load()
        {
            lock (_syncFile)
            {
                var files = Directory.GetFiles(_directory, "*.ids");
                foreach (var file in files)
                {
                    var fi = new FileInfo(file);
                    // A repeated key would simply overwrite the existing entry, so Load never
                    // throws on it.
                    _dictionary[fi.Name.ToUpperInvariant()] = new FilterDocumentContainerRepository(file);
                }

                // Set inside the lock after every file is registered, which is what Save waits on.
                _isInit = true;
            }
        }

        public void Save(List<DocumentFilter> items, string indexName)
        {
            if (!_isInit)
                throw new InvalidOperationException(indexName + ".Ids is not ready");

            GetFilter(indexName).Save(items);
        }

        /// <summary>
        /// Returns null for a null or empty name. Otherwise the key is the upper-cased name plus
        /// ".ids" ("news" gives "NEWS.ids"), and a new repository for that path is created and
        /// stored when the key is missing.
        /// </summary>
        private FilterDocumentContainerRepository GetFilter(string indexName)
        {
            if (string.IsNullOrEmpty(indexName))
                return null;

            FilterDocumentContainerRepository fr;
            lock (_syncFile)
            {
                var fileName = indexName.ToUpperInvariant() + ".ids";
                if (_dictionary.ContainsKey(fileName))
                {
                    fr = _dictionary[fileName];
                }
                else
                {
                    fr = new FilterDocumentContainerRepository(Path.Combine(_directory, fileName));
                    _dictionary.Add(fileName, fr);
                }
            }

            return fr;
        }

        public bool ContainsKey(string externalId)
        {
            return _dictionary.ContainsKey(externalId);
        }

        /// <summary>
        /// The list built here is returned only when there is no index name; otherwise the filter
        /// repository builds the result.
        /// </summary>
        public List<string> Get(DocumentFilterRequest request)
        {
            var resultIds = new List<string>(request.ExternalIds.Count);

            var fr = GetFilter(request.IndexName);
            if (fr == null)
                return resultIds;

            return fr.Get(request);
        }
    }
}
