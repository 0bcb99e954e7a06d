/*
 * SSH connection settings for a mail server: host, user, password, port, and public and private
 * keys as Base64 strings.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public sealed class SshEmailServerIntegrationSettings
    {
        public SshEmailServerIntegrationSettings ()
        {
        }

        public string Server { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// HasKey and HasPassword are separate flags, independent of whether the key and password
        /// strings are filled in.
        /// </summary>
        public bool HasKey { get; set; }

        public bool HasPassword { get; set; }

        public string PrivateKeyBase64 { get; set; }

        public string PublicKeyBase64 { get; set; }
    }
}
