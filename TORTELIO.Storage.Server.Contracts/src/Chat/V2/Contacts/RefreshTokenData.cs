/*
 * Data contract holding the access and refresh tokens plus device, push, application and version
 * details. DataContractSerializer writes only DataMember members, and here every property is one.
 */
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    [DataContract]
    public class RefreshTokenData
    {
        [DataMember] public string Token { get; set; }
        [DataMember] public string RefreshToken { get; set; }
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public string PushId { get; set; }
        [DataMember] public string ApplicationType { get; set; }
        [DataMember] public string DeviceDescription { get; set; }
        /// <summary>
        /// LastRequestedVersion and ClientDbVersion are integers, while CurrentApplicationVersion
        /// is a free-form string.
        /// </summary>
        [DataMember] public int LastRequestedVersion { get; set; }
        [DataMember] public string CurrentApplicationVersion { get; set; }
        [DataMember] public int ClientDbVersion { get; set; }
    }
}
