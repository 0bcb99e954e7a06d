/*
 * Static extension methods that turn push notification objects into Newtonsoft JObject payloads,
 * one shape per channel: APNs VoIP, web push, an FCM VoIP payload, and APNs silent, APNs alert and
 * FCM chat variants. Each method builds a fresh object from the notification's fields; the only
 * shared state is the read-only type-name map used by the web payload. Several payloads stamp the
 * current UTC time through ToUnixTimestamp at build time, and the chat payloads add groupJID only
 * when GroupUid holds text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Push;
using TORTELIO.Storage.Server.Contracts.Helpers;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Processing.Services.PushServices.Helpers
{
    public static class PushNotificationExtensions
    {
        /// <summary>
        /// The device token travels inside the payload as DeviceToken, next to the call fields;
        /// callType is the enum name of the call type.
        /// </summary>
        public static JObject AsApnsVoipNotification(this VoipPushNotification notification, string deviceToken)
        {
            return new JObject
            {
                ["DeviceToken"] = deviceToken,
                ["participants"] = JArray.FromObject(notification.Participants),
                ["roomUid"] = notification.RoomUid,
                ["roomTitle"] = notification.RoomTitle,
                ["callUid"] = notification.CallUid,
                ["callType"] = notification.Type.ToString()
            };
        }

        /// <summary>
        /// The type field comes from the map at the end of the class; a PushNotificationType value
        /// missing from it makes the indexer throw KeyNotFoundException instead of building the
        /// payload.
        /// </summary>
        public static JObject AsWebNotification(this PushNotification notification, string token)
        {
            // Fields appear twice: title and body under the generic notification block, then body
            // again with requireInteraction and the app's own fields under webpush.notification,
            // with the Urgency header set to high.
            return new JObject
            {
                ["message"] = new JObject
                {
                    ["token"] = token,
                    ["notification"] = new JObject
                    {
                        ["title"] = notification.Title,
                        ["body"] = notification.Body
                    },
                    ["webpush"] = new JObject
                    {
                        ["headers"] = new JObject
                        {
                            ["Urgency"] = "high"
                        },
                        ["notification"] = new JObject
                        {
                            ["body"] = notification.Body,
                            ["requireInteraction"] = true,
                            ["badge"] = "/badge-icon.png",
                            ["type"] = _notificationTypeMappingDictionary[notification.PushNotificationType],
                            ["senderJid"] = notification.SenderJid,
                            ["groupJid"] = notification.GroupUid
                        }
                    }
                }
            };
        }



        /// <summary>
        /// Unlike the APNs VoIP payload, this one has an aps block with the room title, the body as
        /// alert, the default sound and a badge fixed at 1, plus a build-time Timestamp, and
        /// carries no device token.
        /// </summary>
        public static JObject AsFcmVoipNotification(this VoipPushNotification notification)
        {
            return new JObject
            {
                ["aps"] = new JObject
                {
                    ["title"] = notification.RoomTitle,
                    ["alert"] = notification.Body,
                    ["sound"] = "default",
                    ["badge"] = 1
                },
                ["participants"] = JArray.FromObject(notification.Participants),
                ["roomUid"] = notification.RoomUid,
                ["callUid"] = notification.CallUid,
                ["callType"] = notification.Type.ToString(),
                ["Timestamp"] = DateTime.UtcNow.ToUnixTimestamp()
            };
        }

        /// <summary>
        /// content-available set to 1 with no alert, sound or badge makes this an APNs background
        /// update that shows nothing on the device; the chat and message identifiers ride beside
        /// it.
        /// </summary>
        public static JObject AsApnsSilentPushNotification(this PushNotification notification)
        {
            var jObject = new JObject
            {
                ["aps"] = new JObject
                {
                    ["content-available"] = 1
                },
                ["ChatId"] = notification.ChatId,
                ["Login"] = notification.SenderLogin,
                ["SenderJid"] = notification.SenderJid,
                ["MessageId"] = notification.MessageId,
                ["Encrypted"] = notification.Encrypted,
                ["Timestamp"] = DateTime.UtcNow.ToUnixTimestamp()
            };
            // groupJID is added only when GroupUid holds non-whitespace text, so peer-to-peer
            // payloads lack the key rather than carrying null.
            if (!string.IsNullOrWhiteSpace(notification.GroupUid)) jObject.Add("groupJID", notification.GroupUid);

            return jObject;
        }

        

        /// <summary>
        /// Same chat fields as the silent payload, but aps carries a visible alert with title and
        /// body, plus the notification's sound and badge.
        /// </summary>
        public static JObject AsApnsDisplayableNotification(this PushNotification notification, bool isSandbox)
        {
            var jObject = new JObject
            {
                ["aps"] = new JObject
                {
                    ["alert"] = new JObject
                    {
                        ["title"] = notification.Title,
                        ["body"] = notification.Body
                    },
                    ["sound"] = notification.Sound,
                    ["badge"] = notification.Badge
                },
                ["ChatId"] = notification.ChatId,
                ["Login"] = notification.SenderLogin,
                ["SenderJid"] = notification.SenderJid,
                ["MessageId"] = notification.MessageId,
                ["Encrypted"] = notification.Encrypted,
                ["Timestamp"] = DateTime.UtcNow.ToUnixTimestamp()
            };
            if (!string.IsNullOrWhiteSpace(notification.GroupUid)) jObject.Add("groupJID", notification.GroupUid);
            return jObject;
        }

        /// <summary>
        /// The visible fields appear twice: inside aps as title and alert with sound and badge, and
        /// at the top level as Title and Text, beside the chat identifiers.
        /// </summary>
        public static JObject AsFcmSilentNotification(this PushNotification notification)
        {
            var jObject = new JObject
            {
                ["aps"] = new JObject
                {
                    ["title"] = notification.Title,
                    ["alert"] = notification.Body,
                    ["sound"] = notification.Sound,
                    ["badge"] = notification.Badge
                },
                ["ChatId"] = notification.ChatId,
                ["Title"] = notification.Title,
                ["Text"] = notification.Body,
                ["Login"] = notification.SenderLogin,
                ["SenderJid"] = notification.SenderJid,
                ["MessageId"] = notification.MessageId,
                ["Encrypted"] = notification.Encrypted,
                ["Timestamp"] = DateTime.UtcNow.ToUnixTimestamp()
            };
            if (!string.IsNullOrWhiteSpace(notification.GroupUid)) jObject.Add("groupJID", notification.GroupUid);
            return jObject;
        }

        /// <summary>
        /// Maps each listed type to a string equal to its enum name; seventeen values are listed,
        /// and any other value makes AsWebNotification throw.
        /// </summary>
        private static readonly Dictionary<PushNotificationType, string> _notificationTypeMappingDictionary =
            new Dictionary<PushNotificationType, string>()
            {
                {PushNotificationType.Unknown, "Unknown"},
                {PushNotificationType.PeerToPeerMessage, "PeerToPeerMessage"},
                {PushNotificationType.PeerToGroupMessage, "PeerToGroupMessage"},
                {PushNotificationType.Call, "Call"},
                {PushNotificationType.VideoCall, "VideoCall"},
                {PushNotificationType.GroupCall, "GroupCall"},
                {PushNotificationType.VideoGroupCall, "VideoGroupCall"},
                {PushNotificationType.SystemUserAddedUserToGroup, "SystemUserAddedUserToGroup"},
                {PushNotificationType.SystemUserRemovedUserFromGroup, "SystemUserRemovedUserFromGroup"},
                {PushNotificationType.SystemYoureBeenAddedToGroup, "SystemYoureBeenAddedToGroup"},
                {PushNotificationType.SystemYouHaveBeenDeletedFromGroup, "SystemYouHaveBeenDeletedFromGroup"},
                {PushNotificationType.SystemUserJoinedtoGroupByInviteLink, "SystemUserJoinedtoGroupByInviteLink"},
                {PushNotificationType.SystemUserAddedGroupName, "SystemUserAddedGroupName"},
                {PushNotificationType.SystemUserChangedGroupName, "SystemUserChangedGroupName"},
                {PushNotificationType.SystemUserAddedGroupAvatar, "SystemUserAddedGroupAvatar"},
                {PushNotificationType.SystemUserChangedGroupAvatar, "SystemUserChangedGroupAvatar"},
                {PushNotificationType.SystemUserLeftGroup, "SystemUserLeftGroup"}
            };
    }
}
