/*
 * Request body carrying nothing but an invitation code string.
 */
namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    public class InviteRegisterRequest
    {
        public string Code { get; set; }
    }
}
