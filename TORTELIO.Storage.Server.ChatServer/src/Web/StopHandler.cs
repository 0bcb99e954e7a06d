/*
 * Delegate type that takes one WebSocketContainer and returns nothing.
 */
namespace TORTELIO.Storage.Server.ChatServer.Web
{

public delegate void StopHandler(WebSocketContainer item);
}
