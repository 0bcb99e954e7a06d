/*
 * Device kinds. PC and Phone are aliases of Desktop = 1 and Mobile = 2.
 */
namespace TORTELIO.Storage.Server.Dal.Auth
{
    public enum DeviceKindType
    {
        None = 0,
        Desktop = 1,
        Mobile = 2,

        PC = Desktop,
        Phone = Mobile
    }
}
