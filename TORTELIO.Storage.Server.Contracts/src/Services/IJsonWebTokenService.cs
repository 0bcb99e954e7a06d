/*
 * Token generation and decoding each come as a blocking call and a Task-returning twin; decoding
 * is generic over TToken and takes a throwOnExpiredToken flag.
 */
using System.Threading.Tasks;
using TORTELIO.Storage.Server.Contracts.Services.Entities;

namespace TORTELIO.Storage.Server.Contracts.Services
{
    public interface IJsonWebTokenService
    {
        Task<IJsonWebTokenTuple> GenerateTokenAsync(object payload);
        IJsonWebTokenTuple GenerateToken(object payload);
        TToken DecodeToken<TToken>(string jwt, bool throwOnExpiredToken);
        Task<TToken> DecodeTokenAsync<TToken>(string jwt, bool throwOnExpiredToken);
    }
}
