namespace TORTELIO.Storage.Server.ChatServer.Web
{
    /// <summary>
    /// A client's socket connection (WebSocketContainer); nothing is called through the interface.
    /// </summary>
    public interface IWebSocketContainer
    {
    }
}
