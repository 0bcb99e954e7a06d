namespace TORTELIO.Storage.Server.Services.Emails
{
    /// <summary>
    /// Check email domain status.
    /// </summary>
    public enum CheckDomainStatus
    {
        /// <summary>
        /// Not init.
        /// </summary>
        None = 0,

        /// <summary>
        /// Success.
        /// </summary>
        Success,

        /// <summary>
        /// Email is not exists.
        /// </summary>
        NotExists = 2,

        /// <summary>
        /// Not exists record.
        /// </summary>
        NotExistsRecord = 3,

        /// <summary>
        /// Exists
        /// </summary>
        Exists = 4,

        /// <summary>
        /// Error
        /// </summary>
        Error = 5
    }
}
