/*
 * Pairs directory settings with a customer and a ChangeDate that is nullable, so a sender can
 * leave it out.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Messages
{
    public class GetUserByLdapMessage
    {
        public LdapSettingsModel Settings { get; set; }
        public Customer Customer { get; set; }
        public DateTime? ChangeDate { get; set; }
    }
}
