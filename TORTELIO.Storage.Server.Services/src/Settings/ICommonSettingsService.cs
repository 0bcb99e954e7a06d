namespace TORTELIO.Storage.Server.Services.Settings
{
    /// <summary>
    /// Settings shared by the whole server.
    /// </summary>
    public interface ICommonSettingsService
    {
        CommonSettingsDataContainer GetSettings();

        void Save(CommonSettingsDataContainer container);
    }
}
