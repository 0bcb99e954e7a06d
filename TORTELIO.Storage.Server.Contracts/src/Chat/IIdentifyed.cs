/*
 * Contract for any type that exposes a read-only 64-bit Id.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat
{
    public interface IIdentifyed
    {
        long Id { get; }
    }
}
