/*
 * Save takes a code with a device id and login; Get takes that pair and returns a string.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface ICodesRepository
    {
        void Save (string deviceId, string login, string code);
        string Get (string deviceId, string login);
    }
}
