namespace Bralanor.Search.Core.Common.Repositories.Interfaces.Entities
{
    /// <summary>
    /// Тель сообщения
    /// </summary>
    public class ClusterMessageBody
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Номер кластера
        /// </summary>
        public long? ClusterId { get; set; }

        /// <summary>
        /// Текст
        /// </summary>
        public string Text { get; set; }
    }
}
