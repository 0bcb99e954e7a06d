namespace TORTELIO.Storage.Server.Dal.Events.Entities
{
    /// <summary>
    /// Определяет дополнительные настройки отображения эвента
    /// касающиеся определенного пользовательского календаря
    /// </summary>
    public sealed class EventCustomization
    {
        public long EventId { get; set; }
        /// <summary>
        /// Id пользователь, которому принадлежат кастомные данные
        /// </summary>
        public long UserId { get; set; }
        /// <summary>
        /// Цвет самого эвента в отображении
        /// У нас нет цветов как таковых,
        /// мы собираемся связывать события с категориями
        /// которые опять же будут иметь цвета,но это платная фишка
        /// </summary>
        public int? CategoryId { get; set; }
    }
}
