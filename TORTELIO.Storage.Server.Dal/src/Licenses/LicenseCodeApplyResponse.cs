/*
 * Reports an outcome as a success flag, an activation flag and an error message.
 */
namespace TORTELIO.Storage.Server.Dal.Licenses
{
    public sealed class LicenseCodeApplyResponse
    {
        public string ErrorMessage { get; set; }
        public bool Activate { get; set; }
        public bool Success { get; set; }
    }
}
