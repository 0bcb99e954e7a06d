/*
 * Language codes "ru" and "en", exposed as static get-only properties.
 */
namespace TORTELIO.Storage.Server.Common.Consts {
    public static class CultureConst {
        public static string Ru => "ru";

        public static string En => "en";
    }
}
