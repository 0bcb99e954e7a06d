using System.Collections.Generic;
using Bralanor.Search.Core.Indexes.Requests;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// De filters van een zoekvraag in een vorm die per document één vergelijking kost.
    /// Op een interval van de docID-array wordt eerst met het zoek- en het tijdvenster afgewezen:
    /// een interval dat er buiten valt, wordt niet doorlopen.
    /// </summary>
    internal sealed class SearchFilter
    {
        private readonly long _timestampFrom;
        private readonly long _timestampTo;
        private readonly long _publishedFrom;
        private readonly long _publishedTo;
        private readonly HashSet<int>[] _allowed;
        private readonly bool _byDates;

        public SearchFilter(SearchQueryRequest request, IReadOnlyList<ISegmentSource> sources)
        {
            // Missing bounds become the extreme tick values, so a one-sided window still compares
            // correctly.
            _timestampFrom = request.StartTimestamp?.Ticks ?? long.MinValue;
            _timestampTo = request.EndTimestamp?.Ticks ?? long.MaxValue;
            _publishedFrom = request.StartPublish?.Ticks ?? long.MinValue;
            _publishedTo = request.EndPublish?.Ticks ?? long.MaxValue;
            // Without any date bound, ranges and documents skip the date reads entirely.
            _byDates = request.StartTimestamp != null || request.EndTimestamp != null ||
                       request.StartPublish != null || request.EndPublish != null;

            // Without an id list _allowed stays null and every document passes the id check.
            if (request.Ids == null || request.Ids.Count == 0)
                return;

            // Per segment de toegestane documentnummers voor elk gevraagd documentnummer
            // (een externId kan in meer dan één segment voorkomen).
            _allowed = new HashSet<int>[sources.Count];
            for (var i = 0; i < sources.Count; i++)
            {
                var documents = new HashSet<int>();
                foreach (var externalId in request.Ids)
                    documents.UnionWith(sources[i].FindByExternalId(externalId));
                _allowed[i] = documents;
            }
        }

        /// <summary>
        /// Of een interval van de docID-array documenten kan bevatten die aan de filters voldoen.
        /// Zonder datumfilter komt elk interval in aanmerking.
        /// </summary>
        public bool MayMatch(DocRange range)
        {
            if (!_byDates)
                return true;
            // The range overlaps the window only when its maximum is not before the start and its
            // minimum is not after the end; both date kinds must overlap.
            return range.MaxTimestamp >= _timestampFrom && range.MinTimestamp <= _timestampTo &&
                   range.MaxPublished >= _publishedFrom && range.MinPublished <= _publishedTo;
        }

        /// <summary>Of het document aan alle filters voldoet.</summary>
        public bool Matches(ISegmentSource source, int sourceIndex, int localId)
        {
            // sourceIndex must be the position of the source in the list given to the constructor.
            if (_allowed != null && !_allowed[sourceIndex].Contains(localId))
                return false;
            if (!_byDates)
                return true;

            var timestamp = source.GetTimestamp(localId);
            if (timestamp < _timestampFrom || timestamp > _timestampTo)
                return false;
            var published = source.GetPublished(localId);
            return published >= _publishedFrom && published <= _publishedTo;
        }
    }
}
