/*
 * String constants for custom X- property names used with CalDAV data.
 */
namespace TORTELIO.Storage.Server.Common.Consts
{
    public static class CalDav
    {
        public const string R7RealmId = "X-TORTELIO-REALM-ID";
        public const string R7EventId = "X-TORTELIO-EVENT-ID";
    }
}
