using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Settings.Entities
{
    /// <summary>
    /// Модель для генерации ссылок модулей. Содержит имя модуля, который задается в модели пользователя
    /// </summary>
    public sealed class ModuleUrl
    {
        /// Название модуля (для кл. user.Module)
        public string Name { get; set; }

        /// <summary>
        /// Ссылка
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Название ссылки
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Иконка
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Для определения показывать ли ссылку
        /// </summary>
        public bool HasAccess { get; set; }

        /// <summary>
        /// Для показа модуля. Модуль может показываться только для определенных пользователей, или иметь ограничение по лимиту
        /// </summary>
        public bool ShowItem { get; set; }
    }

    /// <summary>
    /// Icon and localized titles for one module link. Culture maps a language code to the text in
    /// that language.
    /// </summary>
    public sealed class ModuleUrlDataContainer
    {
        /// <summary>
        /// Иконка при нативном отображении
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Локализация ссылки. Код языка - значение
        /// </summary>
        public Dictionary<string, string> Culture { get; set; }
    }
}
