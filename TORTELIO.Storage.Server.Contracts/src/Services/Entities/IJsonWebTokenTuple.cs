/*
 * Read-only pair of a token string and its expiry DateTime.
 */
using System;
namespace TORTELIO.Storage.Server.Contracts.Services.Entities
{
    public interface IJsonWebTokenTuple
    {
        string Jwt {get;}
        DateTime ExpiresAsUtc {get;}
    }
}
