/*
 * Read-only server settings exposing a single integer Port value.
 */
namespace TORTELIO.Storage.Server.ChatServer
{
	public interface IChatServerSettings
	{
		int Port { get; }
	}
}
