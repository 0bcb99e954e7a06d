/*
 * Presents a list of term containers as one, computing the totals and the changed flag over all of
 * them on each read.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Core.Searcher.IndexContainers
{
    public sealed partial class ShardIndexTermDocumentContainer : IIndexTermDocumentContainer
    {
        private readonly List<IIndexTermDocumentContainer> _items;

        public ShardIndexTermDocumentContainer(List<IIndexTermDocumentContainer> items)
        {
            _items = items;
        }
        /// <summary>
        /// An empty list gives 0 here and false for WasChanged.
        /// </summary>
        public long Count => _items.Sum(x => x.Count);

        public long InMemoryTermCount => _items.Sum(x => x.InMemoryTermCount);

        public bool WasChanged => _items.Any(x => x.WasChanged);
    }
}
