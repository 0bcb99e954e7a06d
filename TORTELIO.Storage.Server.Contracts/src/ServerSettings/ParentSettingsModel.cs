namespace TORTELIO.Storage.Server.Contracts.ServerSettings
{
    /// <summary>
    /// Says whether a customer takes its settings from its parent company instead of its own.
    /// </summary>
    public class ParentSettingsModel
    {
        public int CustomerId { get; set; }

        /// <summary>
        /// Использовать настройки родительской компании
        /// </summary>
        public bool ParentSettings { get; set; }
    }
}
