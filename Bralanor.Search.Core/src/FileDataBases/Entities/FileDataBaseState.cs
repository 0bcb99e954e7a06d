namespace Bralanor.Search.Core.FileDataBases.Entities
{
    /// <summary>
    /// Empty is the zero value, so a new state field starts out as Empty.
    /// </summary>
    internal enum FileDataBaseState
    {
        /// <summary>
        /// Пустая
        /// </summary>
        Empty,

        /// <summary>
        /// Готова к работе
        /// </summary>
        Ready,

        /// <summary>
        /// Требует переиндексации
        /// </summary>
        Reindex
    }
}
