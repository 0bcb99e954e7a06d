/*
 * Request shape that pairs a phone and code check with a new user password, plus device and
 * application details.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class CheckCodeWithSetUserPasswordRequest
    {
        [DataMember]
        public string Phone { get; set; }

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public string DeviceId { get; set; }

        [DataMember]
        public string DeviceDescription { get; set; }

        [DataMember]
        public string UserPassword { get; set; }

        /// <summary>
        /// The encrypted password is carried separately from the plain UserPassword above.
        /// </summary>
        [DataMember]
        public string CryptedPassword { get; set; }

        [DataMember]
        public string Application { get; set; }
    }
}
