/*
 * Turns a ChatPushNotification into the JSON bodies used for each push channel: Apple background
 * and alert pushes, a web push request, and an FCM payload. Each method builds a new JObject and
 * returns it without sending anything. The three mobile payloads carry the same custom fields
 * beside the "aps" block: chat, sender login and JID, message id, encryption flag and a timestamp.
 */
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Push;
using TORTELIO.Storage.Server.Contracts.Helpers;
using Extensions = TORTELIO.Storage.Server.Contracts.Helpers.Extensions;

namespace TORTELIO.Storage.Server.Processing.Services.PushServices.Helpers
{
    public static class ChatPushNotificationExtensions
    {
        /// <summary>
        /// Builds an APNs background push: "aps" holds only "content-available": 1, with no alert,
        /// sound or badge, so nothing is shown to the user. Sender must be non-null, because its
        /// Login and Jid are read directly.
        /// </summary>
        public static JObject AsApnsSilentNotification(this ChatPushNotification notification)
        {
            // Timestamp comes from the clock when the payload is built, not from the message, so
            // two builds of one notification carry different values.
            var data = new JObject
            {
                { "aps", new JObject
                {
                    {"content-available", 1}
                }},
                {"ChatId", notification.ChatId},
                {"Login", notification.Sender.Login},
                {"SenderJid", notification.Sender.Jid},
                {"MessageId", notification.MessageId},
                {"Encrypted", notification.Encrypted },
                {"Timestamp", Extensions.ToUnixTimestamp(System.DateTime.UtcNow)}
            };

            // groupJID is added only when GroupJid has non-whitespace text; otherwise the key is
            // absent, not empty, so a client must test whether it is present.
            if (!string.IsNullOrWhiteSpace(notification.GroupJid))
                data.Add("groupJID", notification.GroupJid);

            return data;
        }

        /// <summary>
        /// Shares the custom fields of the silent payload, but "aps" carries an alert with
        /// SenderName as title and Text as body, plus sound and badge.
        /// </summary>
        public static JObject AsApnsDisplayableNotification(this ChatPushNotification notification, bool isSandbox)
        {
            var data = new JObject
            {
                { "aps", new JObject
                    {
                        { "alert", new JObject
                            {
                                {"title", notification.SenderName },
                                {"body", notification.Text }
                            }
                        },
                        { "sound", notification.Sound },
                        { "badge", notification.Badge }
                    }
                },
                {"ChatId", notification.ChatId},
                {"Login", notification.Sender.Login},
                {"SenderJid", notification.Sender.Jid},
                {"MessageId", notification.MessageId},
                {"Encrypted", notification.Encrypted },
                {"Timestamp", Extensions.ToUnixTimestamp(System.DateTime.UtcNow)}
            };

            if (!string.IsNullOrWhiteSpace(notification.GroupJid))
                data.Add("groupJID", notification.GroupJid);

            return data;
        }

        /// <summary>
        /// Builds an FCM HTTP v1 style message addressed to the given token. It has no chat, sender
        /// or timestamp fields. Text is written twice, in the generic notification and the webpush
        /// one. Urgency high and requireInteraction ask the browser to deliver promptly and keep
        /// the notification open.
        /// </summary>
        public static JObject AsWebNotification(this ChatPushNotification notification, string token)
        {
            var data = new JObject
            {
                { "message", new JObject
                    {
                        { "token", token },
                        { "notification", new JObject
                            {
                                { "title", notification.SenderName },
                                { "body", notification.Text }
                            }
                        },
                        { "webpush", new JObject
                            {
                                { "headers", new JObject
                                    {
                                        { "Urgency", "high"}
                                    }
                                },
                                { "notification", new JObject
                                    {
                                        { "body", notification.Text },
                                        { "requireInteraction", true},
                                        { "badge", "/badge-icon.png" },
                                    }
                                }
                            }
                        },
                    }
                }
            };

            return data;
        }

        /// <summary>
        /// "aps" here holds title, alert, sound and badge. Title and Text are also repeated at the
        /// top level, so a receiver can read the display text without parsing "aps".
        /// </summary>
        public static JObject AsFcmSilentNotification(this ChatPushNotification notification)
        {
            var data = new JObject
            {
                { "aps", new JObject
                    {
                        { "title", notification.SenderName },
                        { "alert", notification.Text},
                        { "sound", notification.Sound },
                        { "badge", notification.Badge }
                    }
                },
                {"ChatId", notification.ChatId},
                {"Title", notification.SenderName },
                {"Text", notification.Text },
                {"Login", notification.Sender.Login},
                {"SenderJid", notification.Sender.Jid },
                {"MessageId", notification.MessageId},
                {"Encrypted", notification.Encrypted },
                {"Timestamp", Extensions.ToUnixTimestamp(System.DateTime.UtcNow)}
            };

            if (!string.IsNullOrWhiteSpace(notification.GroupJid))
                data.Add("groupJID", notification.GroupJid);

            return data;
        }
    }
}
