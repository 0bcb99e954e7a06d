/*
 * Lower-case module keys exposed as static get-only properties, each getter returning the same
 * literal on every call.
 */
namespace TORTELIO.Storage.Server.Common.Consts {
    public static class ModuleKeys {
        public static string Mail => "mail";

        public static string Calendar => "calendar";

        public static string Draw => "draw";

        public static string Payments => "payments";

        public static string Contacts => "contacts";

        public static string Projects => "projects";
    }
}
