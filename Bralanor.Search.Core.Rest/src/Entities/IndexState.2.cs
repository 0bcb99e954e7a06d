namespace Bralanor.Search.Core.Rest.Entities
{
    /// <summary>
    /// Members are numbered by position, so inserting or reordering them changes the numbers
    /// exchanged with the server.
    /// </summary>
    public enum IndexState
    {
        /// <summary>
        /// Empty - индекс создан и ни разу использовался
        /// </summary>
        Empty,

        /// <summary>
        /// Close - индекс не используетс
        /// </summary>
        Close,

        /// <summary>
        /// Error - индекс поврежден и не может использоваться
        /// </summary>
        Error,

        /// <summary>
        /// Start - начальный статус
        /// </summary>
        Start,

        /// <summary>
        /// StartMapFromDisk - начальная загрузка индекса 
        /// </summary>
        StartMapFromDisk,

        /// <summary>
        /// Идет загрузка индекса
        /// </summary>
        LoadIndex,

        /// <summary>
        /// Идет чтение строк из источника
        /// </summary>
        ReadRowsDisk,

        /// <summary>
        /// Запись слов в индекс
        /// </summary>
        ReadyForWrite,

        /// <summary>
        /// Идет индексирование
        /// </summary>
        Reindex,

        /// <summary>
        /// Временная загрузка слов
        /// </summary>
        TempLoad,

        /// <summary>
        /// Инициализация
        /// </summary>
        Init,

        /// <summary>
        /// Загрузка слов из диска
        /// </summary>
        MapFromDisk,

        /// <summary>
        /// Готов к использованию
        /// </summary>
        Ready,

        /// <summary>
        /// Удаление
        /// </summary>
        Delete,

        /// <summary>
        /// Синхронизация
        /// </summary>
        Sync,

        /// <summary>
        /// Критическая ошибка выделения памяти 
        /// </summary>
        ClearMemory,
    }
}
