/*
 * Numeric tags for envelope kinds and result codes, with gaps between values. Success aliases Ok,
 * so both names are 200 and cannot both be switch labels.
 */
namespace TORTELIO.Storage.Server.ChatServer.Services.Entities
{

public enum ChatMessageType
{
		Auth = 1,
        Bind = 2,
        Lists = 3,
        Message = 4,
        Correspondence = 5,
        Receive = 7,
        Retrieve = 8,
        Received = 10,
        History = 11,
        DocumentOpen = 12,
        DocumentClosed = 13,
        DocumentChanged = 14,
        DocumentNotification = 15,
        Connection = 16,
        Unauthorized = 401,
        BadRequest = 400,
        NotAccept = 406,
        Ok = 200,
        Success = Ok,
        InternalServerError = 500
}
}
