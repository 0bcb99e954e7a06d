/*
 * Creates and updates mail accounts on a mail host by running the host's account commands over
 * SSH, and checks whether an account exists. Each operation takes the local part of the address
 * and checks it against one pattern. It then builds a command string and passes it to Run. Run
 * reads the server's SSH settings, taking the typed settings first and the server's JSON
 * otherwise, connects with a key or a password, runs the command and returns its exit status.
 * Callers count only exit status 0 as success.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Renci.SshNet;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// Mailboxes made and kept on the mail server itself, through the SSH access its integration
    /// settings give. A mailbox there is an account of the mail host named after the local part of
    /// the address (the way Debian's dovecot signs users in), so the commands are the host's
    /// account commands.
    /// </summary>
    public sealed class EmailServerIntegrationService : IEmailServerIntegrationService
    {
        /// <summary>
        /// The local part must start with a letter or digit and be 1 to 32 characters of letters,
        /// digits, dot, underscore and hyphen, case ignored. It allows no quotes, spaces or other
        /// shell characters, so it goes into commands without quoting.
        /// </summary>
        private static readonly Regex LocalPart = new Regex("^[a-z0-9][a-z0-9._-]{0,31}$", RegexOptions.IgnoreCase);

        public bool AddEmail(string email, string password, UserEmail user)
        {
            var name = GetName(email);
            // The account is created with a home directory, and only if that succeeds is
            // "name:password" fed to chpasswd. The pair is single-quoted so the password's
            // characters reach chpasswd unchanged. GetName throws on an invalid address before any
            // connection is made.
            return Run(user.EmailServer, $"useradd -m {name} && echo {Quote(name + ":" + password)} | chpasswd") == 0;
        }

        public bool ChangePassword(string email, string password, UserEmail user)
        {
            var name = GetName(email);
            return Run(user.EmailServer, $"echo {Quote(name + ":" + password)} | chpasswd") == 0;
        }

        public bool IsSshIntegrationSetup(EmailServer server)
        {
            var ssh = GetSettings(server);
            // Setup needs a host and a user, plus either a password or a Base64 private key. The
            // port may be left out, because Run falls back to 22.
            return !string.IsNullOrWhiteSpace(ssh?.Server) && !string.IsNullOrWhiteSpace(ssh.User)
                   && (!string.IsNullOrEmpty(ssh.Password) || !string.IsNullOrEmpty(ssh.PrivateKeyBase64));
        }

        public EmailExistsStatus CheckEmailExists(UserEmail user)
        {
            var local = user.Email?.Split('@')[0];
            if (local == null || !LocalPart.IsMatch(local))
                return EmailExistsStatus.Invalid;

            if (!IsSshIntegrationSetup(user.EmailServer))
                return EmailExistsStatus.None;

            return Run(user.EmailServer, $"id -u {local}") == 0 ? EmailExistsStatus.Exists : EmailExistsStatus.NotExists;
        }

        private static SshEmailServerIntegrationSettings GetSettings(EmailServer server)
        {
            // Typed settings win. Otherwise the server's raw Json is parsed, and a blank Json
            // gives null.
            if (server?.Integration?.Ssh != null)
                return server.Integration.Ssh;

            return string.IsNullOrWhiteSpace(server?.Json) ? null : JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(server.Json)?.Ssh;
        }

        private static string GetName(string email)
        {
            var local = email?.Split('@')[0];
            if (local == null || !LocalPart.IsMatch(local))
                throw new ApiException(ApiStatusCode.BadRequest, $"Invalid email {email}");

            return local;
        }

        private static string Quote(string value)
        {
            // Each quote closes the quoted run, adds an escaped quote and reopens the run, so it's
            // becomes 'it'\''s' and the shell reads the value as one literal word.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        private int Run(EmailServer server, string command)
        {
            if (!IsSshIntegrationSetup(server))
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Email server {server?.Id} has no SSH integration");

            var ssh = GetSettings(server);
            // A port of zero or less means the default SSH port 22.
            var port = ssh.Port > 0 ? ssh.Port : 22;
            // When a key is given, Password is the key's passphrase; without a key, Password is
            // the login password.
            using var client = string.IsNullOrEmpty(ssh.PrivateKeyBase64)
                ? new SshClient(ssh.Server, port, ssh.User, ssh.Password)
                : new SshClient(ssh.Server, port, ssh.User, new PrivateKeyFile(new MemoryStream(Convert.FromBase64String(ssh.PrivateKeyBase64)), ssh.Password));
            client.Connect();
            var result = client.RunCommand(command);
            client.Disconnect();
            // A missing exit status becomes -1, which callers treat as failure because they only
            // accept 0.
            return result.ExitStatus ?? -1;
        }
    }
}
