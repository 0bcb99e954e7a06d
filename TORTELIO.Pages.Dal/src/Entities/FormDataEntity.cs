using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Submitted form answer; the submitted data is stored in one payload.
    /// </summary>
    public sealed class FormDataEntity
    {
        public Guid Id { get; set; }
        public Guid FormId { get; set; }
        /// <summary>
        /// Raw JSON text of the whole answer; it is not parsed into a typed shape here.
        /// </summary>
        public string Data { get; set; }
        public DateTime SubmittedAt { get; set; }
        /// <summary>
        /// Set only when the answer was sent within a timed session.
        /// </summary>
        public Guid? SessionId { get; set; }
        /// <summary>
        /// Null for anonymous submitters, who are then identified by DeviceUid.
        /// </summary>
        public long? UserId { get; set; }
        public string DeviceUid { get; set; }
        public string SubmitReason { get; set; }
    }
}
