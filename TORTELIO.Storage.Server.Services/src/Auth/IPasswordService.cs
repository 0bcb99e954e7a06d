/*
 * Declares four string operations on passwords and hashes; three of them take an externalId
 * alongside their input.
 */
namespace TORTELIO.Storage.Server.Services.Auth
{
    public interface IPasswordService
    {
        string GetHash(string password, string externalId);

        string GetHashNew(string hash, string externalId);

        string GetClientPassword(string password);

        string GetHashDefault(string password, string externalId);
    }
}
