/*
 * Declares notification operations: checking a customer for email settings, resending a user's
 * confirmation, producing password-reset emails or links, sending event notifications, and
 * choosing the sending User for a customer.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Notifications;

namespace TORTELIO.Storage.Server.Services.Emails
{
    public interface IEmailNotifyService
    {
        bool HasEmailSettings(int customerId);

        bool ReSendEmailConfirmation(long userId);

        string ResetPasswordByUser(User user, string additionalEmail);

        string GetResetPasswordByUserLink(User user);

        EventNotificationStatus SendEventNotification(EventNotification notification, User user);

        User GetSendUser(int customerId);
    }
}
