namespace TORTELIO.Storage.Server.Services
{
    /// <summary>
    /// Moves a user's email from OldEmail to NewEmail; UrlServerName is the server the
    /// confirmation link points to.
    /// </summary>
    public class ChangeEmailEntity
    {
        public long UserId { get; set; }

        public string OldEmail { get; set; }

        public string NewEmail { get; set; }

        public string UrlServerName { get; set; }

        /// <summary>
        /// The user's type as a number.
        /// </summary>
        public int Type { get; set; }

        public bool CheckConfirmRequests { get; set; }

        public bool SkipCheckExists { get; set; }
    }
}
