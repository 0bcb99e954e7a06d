using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common
{
    /// <summary>
    /// Сервис настроек по умолчанию
    /// </summary>
    public sealed class DefaultSettings : IDefaultSettings
    {
        public DefaultSettings()
        {
            // This is the application's base directory, not the process's current working
            // directory.
            CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Доступ к директории
        /// </summary>
        public string CurrentDirectory { get; }
    }
}
