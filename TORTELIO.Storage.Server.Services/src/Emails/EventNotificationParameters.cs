/*
 * Five static properties each return a fixed string key, so callers share one spelling of these
 * names instead of repeating the literals.
 */
namespace TORTELIO.Storage.Server.Services.Emails
{
    public static class EventNotificationParameters
    {
        public static string OriginalEventAddress => "originalEventAddress";
        public static string OriginalEventDescription => "originalEventDescription";
        public static string OriginalEventStartDate => "originalEventStartDate";
        public static string OriginalEventEndDate => "originalEventEndDate";
        public static string OriginalEventName => "originalEventName";
    }
}
