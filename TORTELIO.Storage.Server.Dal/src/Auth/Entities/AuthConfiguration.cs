namespace TORTELIO.Storage.Server.Dal.Auth.Entities
{
    /// <summary>
    /// One sign-in configuration: its settings as JSON and its signing certificate.
    /// </summary>
    public class AuthConfiguration
    {
        public long Id { get; set; }

        public AuthConfigurationType Type { get; set; }

        public string Json { get; set; }

        public byte[] Pfx { get; set; }

        public string PfxPassword { get; set; }

        public bool IsActive { get; set; }
    }
}
