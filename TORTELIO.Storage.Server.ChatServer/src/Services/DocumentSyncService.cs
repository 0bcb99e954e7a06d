/*
 * Keeps a shared map from document id to the connections that have that document open, and relays
 * open, change, notify and close events to the other connections on the same list. Each public
 * action stamps the caller's message with the sender, checks rights through the document service,
 * and then reads or updates the map under _sync. It then serializes a typed envelope to UTF-8 JSON
 * and hands it to Send. Send broadcasts to everyone but the sender and prunes connections that
 * failed. The map and its lists are changed only while _sync is held.
 */
using System.Collections.Generic;
using System.Linq;
using static System.Text.Encoding;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.ChatServer.Web;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Server.ChatServer.Services
{
    /// <summary>
    /// Tracks which connections have each document open and notifies the others when a document is
    /// opened, changed, closed or annotated. Each action first checks the sender's rights and
    /// throws AccessDeniedException if they are missing.
    /// </summary>
    public sealed class DocumentSyncService : IDocumentSyncService
    {
        /// <summary>
        /// Used here only by CheckRights.
        /// </summary>
        private readonly IDocumentService _documentService;


        /// <summary>
        /// Initial capacity of 100 entries. Entries are removed by CloseDocument and Send once
        /// their list becomes empty, so the map holds only documents that at least one connection
        /// still has open.
        /// </summary>
        private readonly Dictionary<long, List<WebSocketContainer>> _openDocuments =
            new Dictionary<long, List<WebSocketContainer>>(100);

        /// <summary>
        /// Guards both the map and every list stored in it. Lists are also copied under this lock
        /// before anything iterates them outside it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly ILogger _logger;

        public DocumentSyncService(IDocumentService documentService, ILoggerFactory loggerFactory)
        {
            _documentService = documentService;
            _logger = loggerFactory.CreateLogger<DocumentSyncService>();
        }

        public void SendNotify(WebSocketContainer container, WsDocumentMessage documentMessage)
        {
            // The caller's message is stamped before the rights check, so a call that throws still
            // leaves FromUser set.
            documentMessage.FromUser = Map(container.User);
            var documentId = documentMessage.DocumentId;
            // Needs Update rights, but the sender does not have to be on the list: a connection
            // that never opened the document can still notify those that did.
            CheckRights(documentId, container.User, AccessType.Update);

            var sessionOpenedList = new List<WebSocketContainer>(0);

            // The list is taken under the lock and may change while messages are sent, so it is
            // read only under the lock or as a copy taken under it.
            lock (_sync)
            {
                if (_openDocuments.ContainsKey(documentId))
                {
                    // This is the stored list itself, not a copy. Send and MapToList copy or read
                    // it under _sync later.
                    sessionOpenedList = _openDocuments[documentId];
                }
            }
            
            // Count is read outside the lock, so it may already be out of date when logged.
            _logger.LogWarning($"Send notify {sessionOpenedList.Count}");
            // An unknown document id leaves the empty list from above, so nothing is sent.
            if (sessionOpenedList.FastAny())
            {
                var chatMessageType = ChatMessageType.DocumentNotification;
                SendMessageSubscribers(container, documentMessage, sessionOpenedList, chatMessageType);
            }
        }

        /// <summary>
        /// Users in the outgoing copy lists every connection on the list, including the sender,
        /// because MapToList does not filter it out.
        /// </summary>
        private void SendMessageSubscribers(WebSocketContainer container,
            WsDocumentMessage inputMessage,
            List<WebSocketContainer> list,
            ChatMessageType chatMessageType)
        {
            var fromUser = Map(container.User);
            var documentMessage = new WsDocumentMessage
            {
                DocumentId = inputMessage.DocumentId,
                Users = MapToList(list),
                Base64 = inputMessage.Base64,
                Action = inputMessage.Action,
                FromUser = fromUser
            };

            // The caller's message is also stamped with the sender; the copy sent out carries the
            // current list of users.
            inputMessage.FromUser = fromUser;

            byte[] bytes = GetBytes(chatMessageType, documentMessage);

            Send(container, list, bytes, inputMessage.DocumentId);
        }

        /// <summary>
        /// Wraps the message in a CommonChatMessage whose Type tells receivers which event this is,
        /// then serializes it with Json.NET.
        /// </summary>
        private static byte[] GetBytes(ChatMessageType chatMessageType, WsDocumentMessage message)
        {
            var commonChatMessage = new CommonChatMessage
            {
                DocumentMessage = message,
                Type = chatMessageType
            };

            return UTF8.GetBytes(JsonConvert.SerializeObject(commonChatMessage));
        }

        /// <summary>
        /// Needs only Read rights. Others on the list receive DocumentOpen, and the same message is
        /// returned to the caller so the opener learns who else is present. Example: A has document
        /// 7 open and B opens it, so the list becomes [A, B]; A is sent Users A, B, and B gets the
        /// same content as the return value.
        /// </summary>
        public WsDocumentMessage OpenDocument(WebSocketContainer container, WsDocumentMessage documentMessage)
        {
            documentMessage.FromUser = Map(container.User);
            var documentId = documentMessage.DocumentId;
            var xUser = container.User;
            CheckRights(documentId, xUser, AccessType.Read);

            List<WebSocketContainer> list = new List<WebSocketContainer>(0);

            lock (_sync)
            {
                if (!_openDocuments.ContainsKey(documentId))
                {
                    list = new List<WebSocketContainer> {container};
                    _openDocuments.Add(documentId, list);
                }
                else
                {
                    list = _openDocuments[documentId];
                    // Reopening from the same connection does not add a duplicate entry.
                    if (!list.Contains(container))
                        list.Add(container);
                }
            }

            // Logged after the lock is released, so the count may include later changes.
            _logger.LogWarning($"OpenDocument {list.Count};{container.User.Id}");

            var documentMessageOutput = new WsDocumentMessage
            {
                DocumentId = documentId,
                Users = MapToList(list),
                FromUser = Map(container.User),
            };
            var bytes = GetBytes(ChatMessageType.DocumentOpen, documentMessageOutput);

            Send(container, list, bytes, documentId);

            return documentMessageOutput;
        }

        /// <summary>
        /// Broadcasts to every connected entry except the sender. Entries that are disconnected,
        /// have no connections, or throw are left out of the rebuilt list and removed from the
        /// stored one when its size differs; the sender itself is always kept.
        /// </summary>
        private void Send(WebSocketContainer container, List<WebSocketContainer> list, byte[] bytes,
            long documentId)
        {
            // Collects the entries to keep. Anything from the snapshot that does not reach it
            // counts as dropped.
            var list2 = new List<WebSocketContainer>();
            List<WebSocketContainer> snapshot;
            lock (_sync)
            {
                // Copied so the broadcast runs without holding _sync, and other threads can open
                // or close the document meanwhile.
                snapshot = list.ToList();
            }

            foreach (var s in snapshot)
            {
                // Disconnected entries are skipped and so are dropped from the stored list.
                if (!s.IsConnected)
                {
                    _logger.LogWarning($"Is not run user:{s.User.Id};{container.User.Login};FromUser:{container.User.Id};documentId:{documentId}");
                    continue;
                }

                if (s != container)
                {
                    try
                    {
                        // A false result from Broadcast leaves the entry out of list2, so it is
                        // pruned just like a disconnected one.
                        if (s.Broadcast(bytes))
                        {
                            list2.Add(s);
                        }

                        _logger.LogWarning($"Send to {s.User.Id};{s.User.Login};FromUser:{container.User.Id};documentId:{documentId}");
                    }
                    catch (System.Exception error)
                    {
                        _logger.LogError(error,$"{s.User.Login};FromUser:{container.User.Id};documentId:{documentId};Error:{error.Message}");
                    }
                }
                else
                {
                    _logger.LogWarning($"Do not send self To {s.User.Id}; {container.User.Login};FromUser:{container.User.Id};documentId:{documentId}");
                    list2.Add(s);
                }
            }

            // Example: the snapshot holds A (the sender), B and C, and C is disconnected. list2 is
            // then [A, B], the counts 3 and 2 differ, and C alone is dropped.
            if (list2.Count != snapshot.Count)
            {
                _logger.LogWarning($"Connection changed from:{snapshot.Count}; to:{list2.Count}");
                var dropped = snapshot.Except(list2).ToList();
                lock (_sync)
                {
                    // Looked up again by id rather than through the list parameter, because the
                    // entry may have been removed while sending. Only the dropped entries are
                    // removed, so connections added during the broadcast stay.
                    if (_openDocuments.TryGetValue(documentId, out var current))
                    {
                        current.RemoveAll(x => dropped.Contains(x));
                        // Keeps the rule that the map never holds an empty list.
                        if (!current.Any())
                        {
                            _openDocuments.Remove(documentId);
                        }
                    }
                }
            }
        }

        private List<UserShortDocumentNotification> MapToList(List<WebSocketContainer> list)
        {
            lock (_sync)
            {
                // Locked because the list passed in is usually the stored one, which other threads
                // may change.
                return list.Select(MapUserShortDocumentNotification).ToList();
            }
        }

        private static UserShortDocumentNotification MapUserShortDocumentNotification(WebSocketContainer x)
        {
            return Map(x.User);
        }

        /// <summary>
        /// Falls back to the user name when the contact gives no short name.
        /// </summary>
        private static UserShortDocumentNotification Map(User xUser)
        {
            // Id and name only, taken from the user behind the connection.
            return new UserShortDocumentNotification()
            {
                Id = xUser.Id,
                Name = xUser.Contact.GetShortName() ?? xUser.Name,
            };
        }

        private void CheckRights(long documentId, User containerUser, AccessType accessType)
        {
            // Access is granted only if the service returns at least one match for this single
            // document id.
            if (!_documentService.HasRightsToDocuments(containerUser, accessType, new List<long> {documentId})
                .Any())
            {
                throw new AccessDeniedException($"User does not have access rights {documentId}");
            }
        }

        public void CloseDocument(WebSocketContainer container,
            WsDocumentMessage documentMessage)
        {
            documentMessage.FromUser = Map(container.User);
            var documentId = documentMessage.DocumentId;
            // Closing needs Read rights, the same as opening.
            CheckRights(documentId, container.User, AccessType.Read);

            List<WebSocketContainer> websocketList = new List<WebSocketContainer>(0);

            lock (_sync)
            {
                if (_openDocuments.ContainsKey(documentId))
                {
                    websocketList = _openDocuments[documentId];
                    // The last connection to close a document removes its entry, so an open
                    // document never maps to an empty list.
                    websocketList.Remove(container);
                    if (!websocketList.Any())
                    {
                        _openDocuments.Remove(documentId);
                    }
                }
            }

            _logger.LogWarning($"CloseDocument Count:{websocketList.Count};From:{container.User.Id}");
            // With no one left, nothing is sent.
            if (websocketList.FastAny())
            {
                var documentMessageOutput = new WsDocumentMessage
                {
                    DocumentId = documentId,
                    Users = MapToList(websocketList),
                    FromUser = Map(container.User),
                };

                var bytes = GetBytes(ChatMessageType.DocumentClosed, documentMessageOutput);

                // The sender is no longer on the list, so Send neither sends to it nor keeps it;
                // it only broadcasts to the others.
                Send(container, websocketList, bytes, documentMessage.DocumentId);
            }
        }

        /// <summary>
        /// Works the same way as SendNotify, needing Update rights, but sends the DocumentChanged
        /// type. The list is not modified unless Send prunes failed connections.
        /// </summary>
        public void Changed(WebSocketContainer container,
            WsDocumentMessage documentMessage)
        {
            documentMessage.FromUser = Map(container.User);
            var documentId = documentMessage.DocumentId;
            CheckRights(documentId, container.User, AccessType.Update);

            var websocketList = new List<WebSocketContainer>(0);

            lock (_sync)
            {
                if (_openDocuments.ContainsKey(documentId))
                {
                    websocketList = _openDocuments[documentId];
                }
            }

            _logger.LogWarning($"Changed {websocketList.Count};{container.User.Id}");
            if (websocketList.FastAny())
            {
                SendMessageSubscribers(container, documentMessage, websocketList,
                    ChatMessageType.DocumentChanged);
            }
        }
    }
}
