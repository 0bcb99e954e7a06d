/*
 * Data-contract serialization format, implicitly numbered: Undefined is 0, Json is 1 and
 * ExtendedJson is 2.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat
{
    [DataContract]
    public enum ChatSerializationType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        Json,

        [EnumMember]
        ExtendedJson
    }
}
