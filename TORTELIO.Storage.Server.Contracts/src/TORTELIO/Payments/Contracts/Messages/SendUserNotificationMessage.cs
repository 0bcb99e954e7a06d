/*
 * Message naming a user id and an optional EmailSchedule, nullable under the enabled nullable
 * context.
 */
#nullable enable

using TORTELIO.Storage.Server.Contracts.Payments.Repositories;

namespace TORTELIO.Payments.Contracts.Messages
{
    public class SendUserNotificationMessage
    {
        public EmailSchedule? EmailSchedule { get; set; }

        public int UserId { get; set; }
    }
}
