using System;
using System.Security.Cryptography;
using System.Text;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Services.Auth;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    /// <summary>
    /// The client hash is PBKDF2 (SHA-256) of the password under the salt, iterations and size the
    /// client is given too; the stored hash is HMAC-SHA512 of the account's externalId and the
    /// client hash under the machine constant. The Default pair of salt and constant gives the
    /// hashes of accounts made under the default settings.
    /// </summary>
    public class DefaultPasswordService : IPasswordService
    {
        private readonly ISecuritySettings _settings;

        public DefaultPasswordService(ISecuritySettings settings)
        {
            _settings = settings;
        }

        public string GetHash(string password, string externalId)
        {
            return GetHashNew(GetClientPassword(password), externalId);
        }

        public string GetHashNew(string hash, string externalId)
        {
            return ServerHash(hash, externalId, _settings.MachineConstant);
        }

        public string GetClientPassword(string password)
        {
            return ClientHash(password, _settings.PasswordHashSalt);
        }

        public string GetHashDefault(string password, string externalId)
        {
            return ServerHash(ClientHash(password, _settings.DefaultPasswordHashSalt), externalId, _settings.DefaultMachineConstant);
        }

        private string ClientHash(string password, string salt)
        {
            var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? string.Empty), Encoding.UTF8.GetBytes(salt ?? string.Empty),
                _settings.PasswordHashIterations, HashAlgorithmName.SHA256, _settings.PasswordHashSize);
            return Convert.ToBase64String(hash);
        }

        private static string ServerHash(string clientHash, string externalId, string machineConstant)
        {
            using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(machineConstant ?? string.Empty)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes((externalId ?? string.Empty) + ":" + clientHash)));
        }
    }
}
