/*
 * Returns one URL string for the password reset.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication
{
    public class ResetPasswordByUserResponce
    {
        public string Url { get; set; }
    }
}
