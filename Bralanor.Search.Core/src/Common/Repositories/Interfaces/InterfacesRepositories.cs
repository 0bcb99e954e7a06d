namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    /// <summary>
    /// Информация о репозитории
    /// </summary>
    public sealed class TermRepositoryInfo
    {
        /// <summary>
        /// Готовность репозитория
        /// </summary>
        public bool IsReady { get; set; }

        /// <summary>
        /// Сообщения об ошибке
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Кол-во записей
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// Кол-во записей в индексе
        /// </summary>
        public long TreeItemCount { get; set; }

        /// <summary>
        /// Кол-во записей в выражениях
        /// </summary>
        public long WildCardCount { get; set; }

        /// <summary>
        /// колво готовых шардов
        /// </summary>
        public int ShardReady { get; set; }
    }

    /// <summary>
    /// Информация об элементе викибазы
    /// </summary>
    public sealed class WikiItemInfo
    {
        /// <summary>
        /// Ключ
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Контекст
        /// </summary>
        public string[] Context { get; set; }

        /// <summary>
        /// Описание 
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Значение
        /// </summary>
        public string[] Values { get; set; }
    }
}
