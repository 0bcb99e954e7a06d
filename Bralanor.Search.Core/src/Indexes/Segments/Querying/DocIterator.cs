using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    /// <summary>
    /// Een boompje van iterators over de segmentnummers van een segment.
    /// Alle iterators staan voor het eerste segmentnummer; Doc is -1 voor NextDoc
    /// wordt aangeroepen en int.MaxValue als de stroom leeg is.
    /// </summary>
    internal abstract class DocIterator
    {
        /// <summary>Het huidige segmentnummer.</summary>
        public int Doc = -1;

        /// <summary>
        /// An estimate of how many docs the stream can yield, taken from document frequencies.
        /// </summary>
        public abstract long Cost { get; }

        /// <summary>Beweegt naar het volgende segmentnummer.</summary>
        public abstract int NextDoc();

        /// <summary>Beweegt naar het eerste segmentnummer vanaf <paramref name="target"/>.</summary>
        public abstract int Advance(int target);

        /// <summary>De som van de BM25-bijdragen van de termen die op het huidige segmentnummer staan.</summary>
        public virtual double Score() => 0.0;

        /// <summary>
        /// Vult <paramref name="output"/> met (veld, positie)-paren van de termen die op het huidige segmentnummer staan.
        /// </summary>
        public virtual void CollectPositions(List<int> output)
        {
        }
    }
}
