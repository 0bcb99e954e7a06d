namespace TORTELIO.Storage.Server.Common.Settings.Section
{
    /// <summary>
    /// IsEnabled switches on the export of users and customers to other systems.
    /// </summary>
    public class TeamSettings
    {
        public bool IsEnabled { get; set; }
    }
}
