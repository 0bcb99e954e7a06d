/*
 * Carries the uids of users to import, the directory settings, the customer id and a flag for
 * whether subordinates are loaded as well.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public sealed class ImportSigleUserMessage
    {
        public List<string> UIds { get; set; }

        public LdapSettingsModel Settings { get; set; }

        public int CustomerId { get; set; }

        public bool IsLoadSubordinates { get; set; }
    }
}
