using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// PIN authorization state of a page.
    /// </summary>
    public sealed class PagePinEntity
    {
        /// <summary>
        /// Holds PIN state for one page.
        /// </summary>
        public long Id { get; set; }
        public Guid? PageId { get; set; }
        public string Pin { get; set; }
        /// <summary>
        /// Counts wrong PIN entries.
        /// </summary>
        public int FailedAttempts { get; set; }
    }
}
