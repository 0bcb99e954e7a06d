/*
 * Carries one project task with its schedule, time figures and optional related lists. It can hold
 * a whole task tree because SubTasks uses the same type, while ParentId records the link upward as
 * an id.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Services.Impl.Projects.Entities
{
    public sealed class ProjectTaskModel
    {
        public long Id { get; set; }

        public long TypeId { get; set; }
       
        /// <summary>
        /// Автор задачи
        /// </summary>
        public long AuthorId { get; set; }

        /// <summary>
        /// Идентификатор родительской задачи
        /// </summary>
        public long? ParentId { get; set; }

        /// <summary>
        /// Исполнитель
        /// </summary>
        public long? PerformerId { get; set; }

        /// <summary>
        /// Роль задачи
        /// </summary>
        public long? PerformerRoleId { get; set; }

        /// <summary>
        /// Приоритет
        /// </summary>
        public int Priority { get; set; }

        public long Order { get; set; }

		/// <summary>
		/// A nullable numeric id rather than an enum, so a task may have no status at all.
		/// </summary>
		public long? Status { get; set; }


        public string Key { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public long? SprintId { get; set; }

        public long ProjectId { get; set; }

        public DateTime? Timestamp { get; set; }



        public DateTime? Updated { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public DateTime? DueDate { get; set; }

        /// <summary>
        /// The time figures are nullable, so an unset value is null rather than zero.
        /// </summary>
        public long? Estimated { get; set; }

        public long? TimeLeft { get; set; }

        public long? TimeSpent { get; set; }

        public List<ProjectTaskActivity> Activities { get; set; }

        /// <summary>
        /// These flags are properties separate from the Links, Attributes and Attachments lists,
        /// and nothing in this model keeps a flag and its list in step.
        /// </summary>
        public bool HasLinks { get; set; }

        public bool HasAttributes { get; set; }

        public bool HasAttachments { get; set; }

        public List<ProjectAttachment> Attachments { get; set; }

        /// <summary>
        ///  Связанные задачи
        /// </summary>
        public List<ProjectTaskLink> Links { get; set; }

        /// <summary>
        ///  Настраиваемые поля
        /// </summary>
        public List<ProjectTaskAttributeValue> Attributes { get; set; }

        /// <summary>
        ///  Подзадачи
        /// </summary>
        public List<ProjectTaskModel> SubTasks { get; set; }
	}
   
}
