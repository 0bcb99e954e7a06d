/*
 * Declares storing event notifications, updating their status and sending them, listing a user's
 * notifications and marking them read, plus a factory that sends APNs and FCM pushes with JObject
 * payloads.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Notifications
{
    public interface INotificationService
    {
        void AddEventNotifications (List<EventNotification> events);
        void UpdateEventStatus(long id, EventNotificationStatus status);
        void SendEventNotifications ();

        List<NotificationDataModel> Get (User user);
        List<NotificationDataModel> Get (User user, NotificationType type);
        void MarkAsRead(long maxId, User user);
    }

    public interface IPushServiceFactory
	{
		/// <summary>
		/// Omitting isProduction passes true.
		/// </summary>
		void SendChatApnsPush (string brokerKey, ClientApplicationType appTypeSettings, Newtonsoft.Json.Linq.JObject msgs, Device device, string messageId, bool isProduction = true);
		void SendFcmMessage(string brokerKey, Device device, Contracts.Chat.Push.PushMessage request, Newtonsoft.Json.Linq.JObject msgs);
	}
}
