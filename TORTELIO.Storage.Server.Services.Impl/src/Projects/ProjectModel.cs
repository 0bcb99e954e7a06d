using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Projects;
using SprintModel = TORTELIO.Storage.Server.Contracts.Projects.ProjectSprint;

namespace TORTELIO.Storage.Server.Services.Impl.Projects
{
    /// <summary>
    /// Модель проекта
    /// </summary>
    public sealed class ProjectModel
    {
        public long Id { get; set; }

        /// <summary>
        /// Наименование проекта
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Описание проекта
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Картинка проекта
        /// </summary>
        public string ImageBase64 { get; set; }

        /// <summary>
        /// Цвет
        /// </summary>
        public string Color { get; set; }

        public long? ImageId { get; set; }

        /// <summary>
        /// Ключ проекта
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Идентификатор заказчика
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        /// Тип проекта
        /// </summary>
        public ProjectType Type { get; set; }

        /// <summary>
        /// Владелец (автор)
        /// </summary>
        public long OwnerId { get; set; }

        /// <summary>
        /// Номер проекта в списке
        /// </summary>
        public long Order { get; set; }

        /// <summary>
        /// Доступные действия
        /// </summary>
        public ProjectFlags Flags { get; set; }

        /// <summary>
        /// The id of the parent project. It is null for a top-level project, and Children holds the
        /// nested projects.
        /// </summary>
        public long? ParentId { get; set; }

        public long? IconId { get; set; }

        public int? TemplateId { get; set; }

        public ProjectStatus Status { get; set; }

        /// <summary>
        /// The time the project was last written, if it has been set.
        /// </summary>
        public DateTime? Timestamp { get; set; }
        
        public List<ProjectModel> Children { get; set; }
        
        /// <inheritdoc cref="AccessType"/>
        public AccessType AccessType { get; set; }
        
        /// <summary>
        /// The sprints of this project. Tasks refer to them through their SprintId.
        /// </summary>
        public List<SprintModel> Sprints { get; set; }

        /// <summary>
        /// Настроенные статуса для задач проекта
        /// </summary>
        public List<ProjectStatusType> TaskStatuses { get; set; }

        /// <summary>
        /// Настроенные типы задач для проекта
        /// </summary>
        public List<ProjectTaskType> TaskTypes { get; set; }

        /// <summary>
        /// Участники проекта
        /// </summary>
        public List<long> UserIds { get; set; }
    }
}
