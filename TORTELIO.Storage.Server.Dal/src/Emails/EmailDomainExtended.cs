namespace TORTELIO.Storage.Server.Dal.Emails
{
    /// <summary>
    /// Adds a typed EmailDomainJson object beside the raw Json string it inherits.
    /// </summary>
    public class EmailDomainExtended : EmailDomain
    {
        public EmailDomainJson JsonObject { get; set; }
    }
}
