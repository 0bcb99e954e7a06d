/*
 * Turns one incoming WebSocket frame into a reply. The bytes are decoded as UTF-8 JSON into a
 * CommonChatMessage, the auth token is normalized from the cookie or the message, and the message
 * type picks a handler. Handlers fill a reply that echoes the request's type and RequestId, and
 * may also push bytes to other connections through the client registry or the document sync
 * service. Exceptions from handlers become an error reply instead of escaping, and the serialized
 * reply in ProcessingResponse.Bytes is what the caller gets back.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.ChatServer.Services.Entities;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Storage.Server.ChatServer.Web
{
    public sealed class WsMessageProcessingService: IWsMessageProcessingService
    {
        private readonly IWsClientRegistry _clientRegistry;
        private readonly IChatRepository _chatRepository;
        private readonly IAuthTokenService _authTokenService;
        private readonly IDocumentSyncService _documentSyncService;
        private readonly IChatMessageRepository _chatMessageRepository;
        private readonly ILogger _localLogger;
        private readonly Encoding _encoding;

        public WsMessageProcessingService(IWsClientRegistry clientRegistry, IChatRepository chatRepository, IRabbitMqService rabbitMqService,
            IAuthTokenService authTokenService, IDocumentSyncService documentSyncService, IChatMessageRepository chatMessageRepository,
            ILoggerFactory localLogger)
        {
            _clientRegistry = clientRegistry;
            _chatRepository = chatRepository;
            _authTokenService = authTokenService;
            _documentSyncService = documentSyncService;
            _chatMessageRepository = chatMessageRepository;
            _localLogger = localLogger.CreateLogger("WsMessageProcessingService");
            _encoding = Encoding.UTF8;
        }

        /// <summary>
        /// Entry point for raw frame bytes. A frame that fails to parse reaches the main Process as
        /// an empty message, not as null.
        /// </summary>
        public ProcessingResponse Process(byte[] bytes, WebSocketContainer from, string authCookie = null)
        {
            return Process(GetMessage(bytes), from, authCookie);
        }

        public CommonChatMessage GetMessage(byte[] bytes)
        {
            try
            {
                // Trailing NUL characters are trimmed, so a frame read into a larger zero-filled
                // buffer still parses. A literal JSON null becomes a fresh empty message, so this
                // method never returns null.
                return JsonConvert.DeserializeObject<CommonChatMessage>(_encoding.GetString(bytes).TrimEnd('\0')) ?? new CommonChatMessage();
            }
            catch (JsonException exception)
            {
                // Malformed JSON is logged and replaced by an empty message, which then goes
                // through the normal type switch.
                _localLogger.LogError(exception, exception.Message);
                return new CommonChatMessage();
            }
        }

        public ProcessingResponse Process(CommonChatMessage message, WebSocketContainer from, string authCookie)
        {
            // result carries the reply bytes, and after a valid Auth message it also carries the
            // token and Ok status.
            var result = new ProcessingResponse();
            var response = new CommonChatMessage();
            // message is null only when a caller passes null straight to this overload.
            if (message != null)
            {
                try
                {
                    // Auth is normalized before dispatch, so every handler sees the reduced token
                    // form.
                    FillAuth(message, authCookie);

                    _localLogger.LogInformation("MessageProcessingService Start: " + message.RequestId);
                    FillResponse(@from, response, message, result);
                }
                catch (AccessDeniedException exception)
                {
                    _localLogger.LogError(exception, exception.ToString());
                    response.Error = new ErrorChatMessage { Error = "Access denied" };
                    response.Type = ChatMessageType.NotAccept;
                }
                catch (Exception exception)
                {
                    _localLogger.LogError(exception, exception.ToString());
                    response.Error = new ErrorChatMessage { Error = "Bad request" };
                    response.Type = ChatMessageType.InternalServerError;
                }
            }
            else
            {
                response.Error = new ErrorChatMessage { Error = "500" };
                response.Type = ChatMessageType.InternalServerError;
            }
            
            // The reply is serialized here every time. This replaces any bytes a handler stored in
            // result, including the payload SendContent writes.
            var text = JsonConvert.SerializeObject(response);
            result.Bytes = _encoding.GetBytes(text);
            _localLogger.LogInformation("Processed: " + message?.RequestId);
            return result;
        }

        /// <summary>
        /// With a cookie, the token taken from the cookie always wins, and an Auth block is created
        /// if the message has none. Without a cookie, a client token longer than 36 characters is
        /// replaced by the AuthToken that GetAuthTokenEntity yields for it. A token of 36 or fewer
        /// characters is kept as sent.
        /// </summary>
        private static void FillAuth(CommonChatMessage message, string authCookie)
        {
            if (!string.IsNullOrEmpty(authCookie))
            {
                var authTokenEntity = authCookie.GetAuthTokenEntity();
                if (message.Auth == null)
                {
                    message.Auth = new AuthChatMessage();
                    message.Auth.ClientToken = authTokenEntity.AuthToken;
                }

                message.Auth.ClientToken = authTokenEntity.AuthToken;
            }
            else
            {
                if (message.Auth != null && message.Auth.ClientToken?.Length > 36)
                {
                    var authTokenEntity = message.Auth.ClientToken.GetAuthTokenEntity();
                    message.Auth.ClientToken = authTokenEntity.AuthToken;
                }
            }
        }

        /// <summary>
        /// Type and RequestId are copied first so the client can match the reply to its request.
        /// The four document types need a sending connection and hand DocumentMessage to the sync
        /// service while echoing it back; a null from raises ApiException, which Process turns into
        /// an InternalServerError reply. Bind is answered with only the echoed fields. Unknown
        /// types get BadRequest with error "404".
        /// </summary>
        private void FillResponse(WebSocketContainer? from, CommonChatMessage response, CommonChatMessage message, ProcessingResponse result)
        {
            response.Type = message.Type;
            response.RequestId = message.RequestId;
            switch (message.Type)
            {
                case ChatMessageType.DocumentChanged:
                    _localLogger.LogWarning($"{message.Type};{message.DocumentMessage.DocumentId}");
                    if (from == null)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                    }

                    response.DocumentMessage = message.DocumentMessage;
                    _documentSyncService.Changed(from, message.DocumentMessage);
                    break;
                case ChatMessageType.DocumentClosed:
                    _localLogger.LogWarning($"{message.Type};{message.DocumentMessage.DocumentId}");
                    if (from == null)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                    }

                    response.DocumentMessage = message.DocumentMessage;
                    _documentSyncService.CloseDocument(from, message.DocumentMessage);
                    break;
                case ChatMessageType.DocumentOpen:
                	_localLogger.LogWarning($"{message.Type};{message.DocumentMessage.DocumentId}");
                    if (from == null)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                    }

                    // OpenDocument's result is used only for its Users. They are copied onto the
                    // echoed request object, which is also the reply's DocumentMessage.
                    var documentMessage = _documentSyncService.OpenDocument(from, message.DocumentMessage);
                    response.DocumentMessage = message.DocumentMessage;
                    response.DocumentMessage.Users = documentMessage.Users;
                    break;
                case ChatMessageType.DocumentNotification:
                    _localLogger.LogWarning($"{message.Type};{message.DocumentMessage.DocumentId}");
                    if (from == null)
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, "Client was null");
                    }

                    response.DocumentMessage = message.DocumentMessage;
                    _documentSyncService.SendNotify(from, message.DocumentMessage);
                    break;
                case ChatMessageType.Auth:
                    CheckAuthToken(message, result, response);
                    break;
                case ChatMessageType.Message:
                    SendContent(@from, message, result, response);
                    break;
                case ChatMessageType.History:
                    GetHistory(from, message, response);
                    break;
                case ChatMessageType.Lists:
                    GetLists(message, response, @from);
                    break;
                case ChatMessageType.Receive:
                    // A Receive is passed to the connection of the original sender, found by the
                    // message's FromJid, as a Received notice with the same RequestId. The caller
                    // still gets its own echo.
                    if (message.Message != null)
                    {
                        //to whom we send the message
                        var text = JsonConvert.SerializeObject(new CommonChatMessage
                        {
                            RequestId = message.RequestId,
                            Type = ChatMessageType.Received
                        });
                        _clientRegistry.Send(message.Message.FromJid, _encoding.GetBytes(text));
                    }

                    break;
                case ChatMessageType.Bind:
                    break;
                default:
                    response.Error = new ErrorChatMessage { Error = "404" };
                    response.Type = ChatMessageType.BadRequest;
                    break;
            }
        }

        /// <summary>
        /// Loads one page of a room's stored messages into the request's History block and returns
        /// that block as the reply. The room is looked up together with the caller's user id.
        /// Offset and Size map directly onto the repository's Offset and Count. Without a ChatId,
        /// the History block is echoed unchanged. from is used without a null check, so a missing
        /// connection ends in the generic error reply from Process.
        /// </summary>
        private void GetHistory(WebSocketContainer? from, CommonChatMessage message, CommonChatMessage response)
        {
            var historyChatMessageRequest = message.History;
            if (historyChatMessageRequest != null && !string.IsNullOrEmpty(historyChatMessageRequest.ChatId))
            {
                var chatRoomMembers = _chatRepository.GetRoom(historyChatMessageRequest.ChatId, from.User.Id);
                var content = _chatMessageRepository.Get(new GetChatMessagesRequest
                {
                    RoomId = chatRoomMembers.RoomId,
                    Offset = historyChatMessageRequest.Offset,
                    Count = historyChatMessageRequest.Size
                });
                historyChatMessageRequest.Messages = new System.Collections.Generic.List<ContentChatMessage>(content.Count);
                foreach (var chatMessage in content)
                {
                    // The stored ExternalId goes back out as InternalId, the same field
                    // SendContent saves from the client. This lets a client match history entries
                    // to the messages it sent.
                    var c = new ContentChatMessage
                    {
                        Type = chatMessage.Type, ChatId = historyChatMessageRequest.ChatId, Text = chatMessage.Text, FromJid = chatMessage.FromJid,
                        Date = chatMessage.Date, Id = chatMessage.Id, InternalId = chatMessage.ExternalId, Status = chatMessage.Status
                    };
                    historyChatMessageRequest.Messages.Add(c);
                }
            }

            response.History = message.History;
            response.Type = ChatMessageType.History;
        }

        /// <summary>
        /// Builds the caller's room list, filtered by last activity. A room is skipped when
        /// StartDate is after its LastActivityDate or EndDate is before it. Example: a StartDate of
        /// day 10 drops a room last active on day 9, while a room with no activity date passes
        /// every bound. Without a connection or a List block, nothing is filled and the reply keeps
        /// the echoed Lists type.
        /// </summary>
        private void GetLists(CommonChatMessage message, CommonChatMessage commonChatMessage, WebSocketContainer? from)
        {
            if (from != null && message.List != null)
            {
                commonChatMessage.Type = ChatMessageType.Lists;
                var chatMembers = _chatRepository.GetChatMembers(from.User.Id);
                commonChatMessage.List = new ListChatMessage { Rooms = new System.Collections.Generic.List<ChatRoomShortInfo>() };
                foreach (var chatRoomInfo in chatMembers.Rooms)
                {
                    if (message.List.StartDate != null && chatRoomInfo.LastActivityDate != null &&
                        message.List.StartDate > chatRoomInfo.LastActivityDate)
                    {
                        continue;
                    }

                    if (message.List.EndDate != null && chatRoomInfo.LastActivityDate != null &&
                        message.List.EndDate < chatRoomInfo.LastActivityDate)
                    {
                        continue;
                    }

                    ChatRoomShortInfo roomInfo = new ChatRoomShortInfo
                    {
                        Type = chatRoomInfo.Type,
                        ChatId = chatRoomInfo.GroupUid,
                        Description = chatRoomInfo.Description,
                        Title = chatRoomInfo.Description,
                        LastActivityDate = chatRoomInfo.LastActivityDate,
                        OwnerJid = chatRoomInfo.OwnerJid,
                        CurrentJid = from.User.Jid
                    };
                    if (chatRoomInfo.Members != null)
                    {
                        roomInfo.Members = new System.Collections.Generic.List<ChatMemberShort>();
                        foreach (var chatMember in chatRoomInfo.Members)
                        {
                            roomInfo.Members.Add(new ChatMemberShort { ContactId = chatMember.ContactId, Jid = chatMember.Jid, Name = chatMember.Name });
                        }
                    }

                    commonChatMessage.List.Rooms.Add(roomInfo);
                }
            }
        }

        /// <summary>
        /// Stores a chat message and fans it out to the room's members. The sender's Jid replaces
        /// any FromJid the client sent, and the saved Id and the server's UTC Date are written back
        /// into the message. The whole request is then serialized and sent to every member Jid
        /// except the sender's. The sender's reply becomes Receive only when the room has a member
        /// list. An AccessDeniedException is logged and swallowed, so the caller gets its echoed
        /// Message reply with no error.
        /// </summary>
        private void SendContent(WebSocketContainer? from, CommonChatMessage message, ProcessingResponse result, CommonChatMessage resp)
        {
            var contentChatMessage = message.Message;
            if (contentChatMessage != null)
            {
                // The request object itself is what members receive, so its type is switched
                // before it is serialized.
                message.Type = ChatMessageType.Receive;
                var user = from.User;
                contentChatMessage.FromJid = user.Jid;
                try
                {
                    var chatRoomMembers = _chatRepository.GetRoomMembers(contentChatMessage.ChatId, user.Id);
                    var chatMessage = new ChatMessage
                    {
                        Type = contentChatMessage.Type, ChatId = contentChatMessage.ChatId, Date = DateTime.UtcNow, Text = contentChatMessage.Text, FromId = user.Id,
                        Status = ChatMessageStatus.Sent, RoomId = chatRoomMembers.RoomId, ExternalId = contentChatMessage.InternalId
                    };

                    chatMessage = _chatMessageRepository.Save(chatMessage);
            		contentChatMessage.Id = chatMessage.Id;
                    contentChatMessage.Date = chatMessage.Date;
                    // Auth is cleared so the sender's token is left out of the bytes sent to the
                    // other members.
                    message.Auth = null;
                    result.Bytes = _encoding.GetBytes(JsonConvert.SerializeObject(message));

                    if (chatRoomMembers.MembersJid != null)
                    {
                        foreach (var s in chatRoomMembers.MembersJid)
                        {
                            if (s != user.Jid)
                            {
                                _clientRegistry.Send(s, result.Bytes);
                            }
                        }

                        resp.Type = ChatMessageType.Receive;
                    }
                }
                catch (AccessDeniedException exception)
                {
                    _localLogger.LogError(exception, exception.ToString());
                }
            }
        }

        /// <summary>
        /// An Auth message succeeds only when the token service returns a valid token for
        /// ClientToken. In that case the token and Ok status go into result and the reply carries
        /// no error. A missing Auth block and an unrecognized token both get the same error text.
        /// </summary>
        private void CheckAuthToken(CommonChatMessage message, ProcessingResponse result, CommonChatMessage resp)
        {
            var error = new ErrorChatMessage { Error = "Wrong format Auth field can not be null" };
            if (message.Auth != null)
            {
                if (_authTokenService.GetValidToken(message.Auth.ClientToken) != null)
                {
                    result.Token = message.Auth.ClientToken;
                    result.Status = ResponseStatus.Ok;
                }
                else
                {
                    resp.Error = error;
                }
            }
            else
            {
                resp.Error = error;
            }
        }
    }
}
