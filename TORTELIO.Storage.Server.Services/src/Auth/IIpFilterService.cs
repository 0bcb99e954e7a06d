/*
 * Declares one bool check of an IP string for a given user.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Auth
{
    public interface IIpFilterService
    {
        bool CheckIp(User user, string ip);
    }
}
