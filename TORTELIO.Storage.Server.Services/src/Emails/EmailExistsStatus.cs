namespace TORTELIO.Storage.Server.Services.Emails
{
    /// <summary>
    /// Email exist check status.
    /// </summary>
    public enum EmailExistsStatus
    {
        /// <summary>
        /// Default before any check has run.
        /// </summary>
        None = 0,

        /// <summary>
        /// Email exists.
        /// </summary>
        Exists,

        /// <summary>
        /// Email not exists.
        /// </summary>
        NotExists,

        /// <summary>
        /// Email invalid.
        /// </summary>
        Invalid,

        ExistsButDbNotFound = Exists,

        WrongData = Invalid
    }
}
