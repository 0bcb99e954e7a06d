using TORTELIO.Storage.Server.Contracts;
namespace TORTELIO.Storage.Server.Dal.Projects
{
    /// <summary>
    /// Метки для задач(не будет вариант дефолтных - все пользовательские(закрепленные определенным проектом)
    /// Таблица по смыслу задумана как restriction - по сути это техника allow, но она ненужна, посколько любой может 
    /// создать/добавить любой label для задачи
    /// </summary>
    public sealed class ProjectTaskLabelLink
    {
        public long Id { get; set; }

        /// <summary>
        /// Id Задачи/Сущности
        /// </summary>
        public long EntityId { get; set; }

        /// <summary>
        /// Тип сущности(пока единственный вариант Task)
        /// </summary>
        public EntityTypes EntityType { get; set; }
        public long LabelId { get; set; }
    }
}
