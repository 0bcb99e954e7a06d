/*
 * Requests public keys for an array of Jids strings, marked as a data contract member for
 * serialization.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.ChatEncryption
{
    [DataContract]
    public class GetPublicKeysRequest
    {
        [DataMember]
        public string[] Jids { get; set; }
    }
}
