namespace TORTELIO.Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Тип значения атрибута
    /// </summary>
    public enum ProjectAttributeValueType
    {
        /// <summary>
        /// Целое число
        /// </summary>
        Int = 1,
        /// <summary>
        /// Длинное целое
        /// </summary>
        Long = 2,
        /// <summary>
        /// Строка
        /// </summary>
        String = 3,
        /// <summary>
        /// Дробное число
        /// </summary>
        Double = 4,
        /// <summary>
        /// Дата
        /// </summary>
        Date = 5,
        /// <summary>
        /// Множественные значения (Тэги)
        /// </summary>
        Array = 6,
        /// <summary>
        /// Ссылка на задачу
        /// </summary>
        Link = 7
    }
}
