/*
 * Carries email, phone, device id and user password as a data contract; a data contract serializer
 * writes only the members marked DataMember.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.ChatEncryption
{
    [DataContract]
    public class SendCodeRequest
    {
        [DataMember]
        public string Email { get; set; }
        
        [DataMember]
        public string Phone { get; set; }
        
        [DataMember]
        public string DeviceId { get; set; }
        
        [DataMember]
        public string UserPassword { get; set; }
    }
}
