using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public interface IKerberosService
    {
        /// <summary>
        /// Signs in by the "Negotiate ..." header's ticket.
        /// </summary>
        AuthTokenEntity Validate(string header, string deviceUid, string ip);
    }
}
