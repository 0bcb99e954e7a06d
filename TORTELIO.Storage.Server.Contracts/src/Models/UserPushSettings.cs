/*
 * Per-user flags that switch off push categories; with every flag false, all pushes stay enabled.
 */
namespace TORTELIO.Storage.Server.Contracts.Models
{
    public class UserPushSettings
    {
        public bool DisablePushDocuments { get; set; }

        public bool DisablePushCalendar { get; set; }

        public bool DisablePushReception { get; set; }

        public bool DisablePushChat { get; set; }

        /// <summary>
        /// Builds a new instance on each access; DisablePushChat is not set, so it keeps false.
        /// </summary>
        public static UserPushSettings Default => new UserPushSettings { DisablePushCalendar = false, DisablePushDocuments = false, DisablePushReception = false };
    }
}
