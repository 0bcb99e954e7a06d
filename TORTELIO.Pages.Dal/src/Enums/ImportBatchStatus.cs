namespace TORTELIO.Pages.Dal.Enums
{
    /// <summary>
    /// Aggregate status of an import batch.
    /// </summary>
    public enum ImportBatchStatus
    {
        /// <summary>No jobs with this batchId.</summary>
        EMPTY,
        /// <summary>
        /// Status derived from all the jobs that share a BatchId.
        /// </summary>
        RUNNING,
        DONE,
        DONE_WITH_ERRORS,
        FAILED
    }
}
