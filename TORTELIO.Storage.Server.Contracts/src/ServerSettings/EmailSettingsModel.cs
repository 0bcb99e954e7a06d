/*
 * Holds mail server host, port and credentials, the sender's display name and address, and two
 * CatalogValue references named User and Email.
 */
using Newtonsoft.Json;

using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Contracts.ServerSettings
{
    public sealed class EmailSettingsModel
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string ViewUserName { get; set; }

        public string SenderAddress { get; set; }

        public CatalogValue User { get; set; }

        public CatalogValue Email { get; set; }
    }
}
