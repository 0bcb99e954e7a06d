/*
 * IOS aliases IPhone (4); iOSDev stands apart at 1001.
 */
namespace TORTELIO.Storage.Server.Contracts.Models
{
    public enum DeviceType
    {
        Unknown = 0,
        Web = 1,
        Android = 2,
        IPad = 3,
        IPhone = 4,

        iOSDev = 1001,

        IOS = IPhone
    }
}
