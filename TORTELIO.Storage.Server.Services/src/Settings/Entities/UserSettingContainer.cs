/*
 * Per-user settings: tabs, support contacts, device notification lists, three notification flags
 * and time zone choices, plus a small directory record with an id and a name.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Settings.Entities
{

    public sealed class UsersSettingDirectory
    {
        public long Id { get; set; }

        public string Name { get; set; }
    }

    public sealed class UserSettingContainer
    {
        public long Id { get; set; }

        public long CustomerId { get; set; }

        public long UserId { get; set; }

        public List<UserTab> Tabs { get; set; }

        public SupportData Support { get; set; }

        public DeviceSettingData DeviceSettings { get; set; }

        public bool OwnerOrAdminPortalNotification { get; set; }

        public bool AccessDocumentNotification { get; set; }

        public bool AccessFolderNotification { get; set; }

        public UserTimezone Timezone { get; set; }
    }

    /// <summary>
    /// Holds three time zone ids and a SecondEnabled flag; the type does not tie SecondId to that
    /// flag.
    /// </summary>
    public sealed class UserTimezone
    {
        public long Id { get; set; }

        public long SecondId { get; set; }

        public long CommonId { get; set; }

        public bool SecondEnabled { get; set; }
    }

    public sealed class UserTab
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public TabType Type { get; set; }

        /// <summary>
        /// Kept as an unparsed string, so its format is decided by the code that reads it.
        /// </summary>
        public string Settings { get; set; }
    }
}
