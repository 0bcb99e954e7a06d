/*
 * Mutable row for one form-filling session: a form id, an optional user id, a device string, start
 * and deadline times, and a completion time that stays null until set.
 */
using System;

namespace TORTELIO.Pages.Dal.Entities
{
    /// <summary>
    /// Time-limited form filling session with its deadline.
    /// </summary>
    public sealed class FormSessionEntity
    {
        public Guid Id { get; set; }
        public Guid FormId { get; set; }
        public long? UserId { get; set; }
        public string DeviceUid { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime Deadline { get; set; }
        public DateTime? CompletedAt { get; set; }
    }
}
