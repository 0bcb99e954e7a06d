namespace Bralanor.Search.Core.Indexes.Segments
{
    /// <summary>
    /// Абстракция над разными типами сегментов: Mutable (RAM, open) и DiskSegmentReader (MMF, closed).
    /// Поиск (TermsCache, TopScoreDocCollector) работает через этот интерфейс, не зная о конкретных реализациях.
    /// </summary>
    interface ISegmentSource
    {
        /// <summary>
        /// Identifies the segment so that hits coming from several segments can be told apart.
        /// </summary>
        long SegmentId { get; }
        /// <summary>
        /// DocCount includes deleted documents, while LiveCount leaves them out, so LiveCount is
        /// never greater than DocCount.
        /// </summary>
        int DocCount { get; }
        int LiveCount { get; }
        /// <summary>
        /// Total document length, presumably for length normalisation in scoring.
        /// </summary>
        long TotalLength { get; }

        /// <summary>
        /// localId runs from 0 to DocCount minus 1, numbered within this segment.
        /// </summary>
        bool IsDeleted(int localId);
        /// <summary>
        /// Returns whether the document was newly marked as deleted.
        /// </summary>
        bool Delete(int localId);

        /// <summary>Открывает постинги термина; cache — опциональный PostingsCache (только для DiskSegmentReader).</summary>
        IPostings GetPostings(long termId, PostingsCache cache);

        /// <summary>Диапазоны от-до по docId для поиска; убывание доверия (overlaps = ниже доверие). Для Disk — пусто (fallback-путь).</summary>
        System.Collections.Generic.IReadOnlyList<DocRange> GetDateRanges();

        /// <summary>Число документов с этим термином (для расчёта idf). Mutable: Count по списку; Disk: через PostingsCache.</summary>
        int GetDocumentFrequency(long termId, PostingsCache cache);

        /// <summary>
        /// Published and timestamp values are read per document when sorting by date, unless
        /// SegmentHit.Ticks is already filled.
        /// </summary>
        long GetPublished(int localId);
        long GetTimestamp(int localId);
        int GetLength(int localId);
        string GetExternalId(int localId);
        /// <summary>
        /// Every local id that holds this external id; deleted documents may be among them.
        /// </summary>
        System.Collections.Generic.List<int> FindByExternalId(string externalId);

        /// <summary>Local ids this segment holds for the given external id hash. Honours both the primary and reverse-map tiers of the doc→segment map, and crucially both live and deleted documents — a doc in this segment whose hash still resolves here must never surface as not-exists, or an update would write a stray alive duplicate of a document held in an earlier segment.</summary>
        void FindByExternalId(string externalId, ulong hash, System.Collections.Generic.List<int> output);
    }
}
