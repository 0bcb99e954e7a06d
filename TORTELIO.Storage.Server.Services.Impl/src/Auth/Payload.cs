/*
 * Claims stored in each JWT; Type is "access" or "refresh", and Exp is a Unix timestamp.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    public class Payload
    {
        public string Name { get; set; }
        
        public long UserId { get; set; }
        
        public string ExternalId { get; set; }
        
        public long? Exp { get; set; }
        
        public string Type { get; set; }
    }
}
