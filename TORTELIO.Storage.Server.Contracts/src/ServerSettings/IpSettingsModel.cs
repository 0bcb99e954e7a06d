/*
 * Holds an on/off flag and two separate string lists, IpAdresses and IpAddresses, which the class
 * never links to each other.
 */
using System.Collections.Generic;
using System.Text.Json;

using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Contracts.ServerSettings
{
    public sealed class IpSettingsModel
    {
        public bool Enabled { get; set; }

        public List<string> IpAdresses { get; set; }

        public List<string> IpAddresses { get; set; }
    }
}
