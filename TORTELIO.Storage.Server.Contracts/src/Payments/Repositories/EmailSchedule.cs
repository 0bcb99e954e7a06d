using System;

namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    /// <summary>
    /// Email schedule entry; Timestamp marks how far changes have already been picked up.
    /// </summary>
    public sealed class EmailSchedule
    {
        public int Id { get; set; }

        public EmailScheduleType Type { get; set; }

        /// <summary>
        /// Дата, до которого изменения может отслеживать почтовая рассылка
        /// </summary>
        public DateTime? Timestamp { get; set; }
    }
}
