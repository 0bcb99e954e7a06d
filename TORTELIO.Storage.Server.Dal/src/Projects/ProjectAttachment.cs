using TORTELIO.Storage.Server.Contracts;
namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Таблица аттачментов к сущности
    /// </summary>
    public sealed class ProjectAttachment
    {
        public long Id { get; set; }

        /// <summary>
        /// Код приложения
        /// </summary>
        public long FileId { get; set; }

        /// <summary>
        /// Id сущности
        /// </summary>
        public long EntityId { get; set; }

        /// <summary>
        /// Тип сущности
        /// </summary>
        public EntityTypes EntityType { get; set; }
        public string Name { get; set; }

    }
}
