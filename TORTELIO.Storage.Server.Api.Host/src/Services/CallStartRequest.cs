/*
 * Data holder for starting a call: group id, call type as text, a full User and a list of JidsTo
 * strings.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public class CallStartRequest
    {
        public string GroupUid { get; set; }
        public string Type { get; set; }
        public User User { get; set; }
        public List<string> JidsTo { get; set; }
    }
}
