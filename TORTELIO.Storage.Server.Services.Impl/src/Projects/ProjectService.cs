/*
 * Carries out the project operations for one calling user at a time. Nearly every public method
 * first loads the item, finds the project it belongs to and passes that through CheckRights, which
 * throws NotFound or AccessDenied; only then does it call the repositories. Task saves, status
 * changes and comments all end in AddActivity, which stores the activity and then publishes the
 * change on the bus, so every task edit leaves a history row and a message. E-mails built by the
 * e-mail builder go out through the same bus service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.Projects;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Projects.Entities;
using ProjectAttachment = TORTELIO.Storage.Server.Contracts.Projects.ProjectAttachment;
using ProjectTask = TORTELIO.Storage.Server.Contracts.Projects.ProjectTask;
using ProjectTaskActivity = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskActivity;
using ProjectTaskAttribute = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskAttribute;
using ProjectTaskAttributeValue = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskAttributeValue;
using ProjectTaskLink = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskLink;
using ProjectTaskActivityType = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskActivityType;

namespace TORTELIO.Storage.Server.Services.Impl.Projects
{
    /// <summary>
    /// Projects and their tasks. The owner of a project and the users it is shared with (its
    /// members, kept as access rights on the project) see it; changing it needs the Edit right.
    /// Task changes are published as ProjectTaskChangedMessage for the notifications.
    /// </summary>
    public sealed class ProjectService : IProjectService
    {
        readonly IProjectRepository _projectRepository;
        readonly IProjectTaskRepository _taskRepository;
        readonly IProjectSprintRepository _sprintRepository;
        readonly IProjectTaskActivityRepository _activityRepository;
        readonly IProjectTaskAttributeRepository _attributeRepository;
        readonly IProjectAttachmentRepository _attachmentRepository;
        /// <summary>
        /// Holds project members as access-right rows; membership is read and trimmed here
        /// directly, while new members are added through the access rights service.
        /// </summary>
        readonly IUserAccessRightsRepository _userAccessRightsRepository;
        readonly IAccessRightsService _accessRightsService;
        readonly IFileService _fileService;
        readonly IEmailBuilder _emailBuilder;
        /// <summary>
        /// Used both to send built e-mails and to publish task change messages.
        /// </summary>
        readonly IRabbitMqService _mqService;

        public ProjectService(IProjectRepository projectRepository, IProjectTaskRepository taskRepository,
            IProjectSprintRepository sprintRepository, IProjectTaskActivityRepository activityRepository,
            IProjectTaskAttributeRepository attributeRepository, IProjectAttachmentRepository attachmentRepository,
            IUserAccessRightsRepository userAccessRightsRepository, IAccessRightsService accessRightsService,
            IFileService fileService, IEmailBuilder emailBuilder, IRabbitMqService mqService)
        {
            _projectRepository = projectRepository;
            _taskRepository = taskRepository;
            _sprintRepository = sprintRepository;
            _activityRepository = activityRepository;
            _attributeRepository = attributeRepository;
            _attachmentRepository = attachmentRepository;
            _userAccessRightsRepository = userAccessRightsRepository;
            _accessRightsService = accessRightsService;
            _fileService = fileService;
            _emailBuilder = emailBuilder;
            _mqService = mqService;
        }

        #region projects

        public List<ProjectModel> GetProjects(User user)
        {
            // Owned and shared projects come back without duplicates, which ToDictionary needs: a
            // repeated id would throw.
            var projects = GetAvailableProjects(user);
            var models = projects.Select(x => Map(x, user)).ToDictionary(x => x.Id);
            // A project is nested only when its parent is also visible to the user. Children keep
            // dictionary order and are not sorted.
            foreach (var model in models.Values.Where(x => x.ParentId != null && models.ContainsKey(x.ParentId.Value)))
            {
                models[model.ParentId.Value].Children.Add(model);
            }

            // Roots are projects without a parent, or whose parent the user cannot see, so a
            // shared subproject appears at the top level. Only the roots are sorted by Order.
            return models.Values.Where(x => x.ParentId == null || !models.ContainsKey(x.ParentId.Value))
                .OrderBy(x => x.Order).ToList();
        }

        public ProjectModel GetProject(User user, long id)
        {
            // CheckRights throws NotFound for an unknown id and AccessDenied without Read, and
            // returns the loaded project for reuse.
            var project = CheckRights(id, user, AccessType.Read);
            return MapFull(project, user);
        }

        public ProjectModel GetProject(User user, string key)
        {
            var project = _projectRepository.Get(key);
            // An unknown key gives null rather than NotFound.
            if (project == null)
                return null;

            CheckRights(project, user, AccessType.Read);
            return MapFull(project, user);
        }

        public Project GetProjectShort(long id)
        {
            // No rights check: any caller gets the project or null.
            return _projectRepository.Get(new List<long> { id }).FirstOrDefault();
        }

        public ProjectModel Save(ProjectModel model, User user)
        {
            Project project;
            if (model.Id == 0)
            {
                // A new project belongs to the caller and is placed one past the repository's
                // current order value; for example, a next order of 7 gives Order 8.
                project = new Project
                {
                    OwnerId = user.Id,
                    CustomerId = user.CustomerId,
                    ParentId = model.ParentId,
                    Type = model.Type,
                    Order = _projectRepository.GetNextOrder() + 1
                };
            }
            else
            {
                // An existing project needs Edit. The stored project is updated, so its owner,
                // customer, parent, type and order stay as stored.
                project = CheckRights(model.Id, user, AccessType.Edit);
            }

            project.Name = model.Name;
            project.Description = model.Description;
            project.Color = model.Color;
            project.ImageId = model.ImageId;
            project.IconId = model.IconId;
            // A null key keeps the stored key, which for a new project stays null.
            project.Key = model.Key ?? project.Key;
            project.Flags = model.Flags;
            project.TemplateId = model.TemplateId;
            project.Status = model.Status;
            // Captured before saving because Save assigns the new id, after which the project no
            // longer looks new.
            var isNew = project.Id == 0;
            _projectRepository.Save(project);
            // An id still 0 after saving is taken as a clash with an existing key and reported as
            // Conflict.
            if (project.Id == 0)
                throw new ApiException(ApiStatusCode.Conflict, $"Project key already exists {project.Key}");

            // A null UserIds leaves membership untouched, while an empty list removes every
            // member.
            if (model.UserIds != null)
            {
                var members = _userAccessRightsRepository.UsersByEntity(EntityTypes.Project, project.Id);
                // Example: members {2,3} and UserIds {1,3,4} with owner 1 remove 2 and add 4; the
                // owner never gets a rights row.
                var removed = members.Except(model.UserIds).ToList();
                if (removed.Any())
                    _userAccessRightsRepository.Delete(EntityTypes.Project, project.Id, removed);

                var added = model.UserIds.Except(members).Where(x => x != project.OwnerId).ToList();
                // New members get Edit rights, granted in the owner's name.
                if (added.Any())
                    _accessRightsService.AddUsers(new List<long> { project.Id }, added, EntityTypes.Project, AccessType.Edit, project.OwnerId);
            }

            // Statuses sent with the model are stored only for a new project. On an update they
            // are ignored, and statuses change through Save(List<ProjectStatusType>) instead.
            if (isNew && model.TaskStatuses.FastAny())
            {
                // Ids are reset and each status is pointed at this project, so they are stored as
                // new rows for it rather than updating the rows they were copied from.
                model.TaskStatuses.ForEach(x => { x.Id = 0; x.EntityId = project.Id; x.EntityType = EntityTypes.Project; });
                _projectRepository.Save(model.TaskStatuses);
            }

            // Returns the full model, read again with sprints, statuses, types and members.
            return MapFull(project, user);
        }

        public void DeleteProject(long id, User user)
        {
            // Only FullAccess may delete, and the owner always has it.
            var project = CheckRights(id, user, AccessType.FullAccess);
            // Dependent rows go first, task links before tasks, and the project row last.
            _taskRepository.DeleteLinks(project.Id);
            _taskRepository.DeleteByProjectId(project.Id);
            _activityRepository.DeleteProject(project.Id);
            _attachmentRepository.DeleteByProjectId(project.Id);
            _sprintRepository.DeleteByProjectId(project.Id);
            _accessRightsService.DeleteEntityAccessRights(EntityTypes.Project, new List<long> { project.Id });
            _projectRepository.Delete(project.Id);
        }

        public void UpdateProjectOrder(long id, long order, User user)
        {
            CheckRights(id, user, AccessType.Edit);
            _projectRepository.UpdateOrder(id, order);
        }

        public void SendInvite(LinkDataModel link, string email, User user)
        {
            // No project rights are checked here. The inviter is named by the contact's full name,
            // or else the user name, and the template receives the name and then the link, in that
            // order.
            var message = _emailBuilder.GetMessage(new GetMessageEntity
            {
                Type = MessageSettingsTypeEnum.InviteEmail,
                Email = email,
                Param = new object[] { user.Contact?.GetFullName() ?? user.Name, link.Link }
            });
            // A null message from the builder means nothing is sent.
            if (message != null)
                _mqService.Send(message);
        }

        #endregion

        #region statuses, sprints, attachments

        public List<ProjectStatusType> GetStatusTypes(ProjectEntityStatusesRequest request, User user)
        {
            // Null ids count as none, and ids not above zero are dropped. Every remaining project
            // needs Read, so one unreadable id fails the whole call.
            var ids = (request.EntityIds ?? new List<long>()).Where(x => x > 0).ToList();
            ids.ForEach(x => CheckRights(x, user, AccessType.Read));

            var result = ids.Any() ? _projectRepository.GetStatusTypes(ids, request.EntityType) : new List<ProjectStatusType>();
            // With no ids, or no statuses stored for them, the defaults for the entity type are
            // returned; a project with no statuses of its own shows the default set.
            if (!result.Any())
                result = _projectRepository.GetStatusTypesDefault(request.EntityType);

            return result.OrderBy(x => x.Order).ToList();
        }

        public List<ProjectStatusType> Save(List<ProjectStatusType> items, User user)
        {
            // Each distinct project is checked once. A status without EntityId is checked as
            // project 0 and fails with NotFound unless such a project exists.
            foreach (var id in items.Select(x => x.EntityId ?? 0).Distinct())
            {
                CheckRights(id, user, AccessType.Edit);
            }

            return _projectRepository.Save(items);
        }

        public void DeleteStatus(long id, long? newId, User user)
        {
            var status = _projectRepository.GetStatusTypes(id);
            if (status == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Status not found {id}");

            CheckRights(status.EntityId ?? 0, user, AccessType.Edit);
            // Tasks in the deleted status are moved to newId before the status is removed; a null
            // newId is passed on as is.
            _taskRepository.UpdateStatus(id, newId);
            _projectRepository.DeleteStatusTypes(id);
        }

        public ProjectSprint Save(ProjectSprint sprint, User user)
        {
            if (sprint.Id > 0)
                sprint.ProjectId = GetSprint(sprint.Id).ProjectId;

            CheckRights(sprint.ProjectId, user, AccessType.Edit);
            // The author is set only on creation.
            if (sprint.Id == 0)
                sprint.AuthorId = user.Id;

            return _sprintRepository.Save(sprint);
        }

        public void DeleteSprint(long id, User user)
        {
            var sprint = GetSprint(id);
            CheckRights(sprint.ProjectId, user, AccessType.Edit);
            _sprintRepository.Delete(id);
        }

        public ProjectAttachment Save(ProjectAttachment attachment, User user)
        {
            // An attachment on an activity is traced to its task through that activity. Either
            // way, rights come from the task's project.
            var task = attachment.EntityType == EntityTypes.ProjectTaskActivity
                ? GetTask(GetActivity(attachment.EntityId).TaskId)
                : GetTask(attachment.EntityId);
            CheckRights(task.ProjectId, user, AccessType.Edit);

            // Project and owner are set here, overriding whatever the request carried.
            attachment.ProjectId = task.ProjectId;
            attachment.OwnerId = user.Id;
            _attachmentRepository.Save(attachment);
            // The has-attachment flag goes on the activity or on the task, matching where the
            // attachment sits.
            if (attachment.EntityType == EntityTypes.ProjectTaskActivity)
                _activityRepository.UpdateHasAttachment(attachment.EntityId, true);
            else
                _taskRepository.UpdateHasAttachment(task.Id, true);

            return attachment;
        }

        public Tuple<Stream, FileEntity> GetAttachment(long id, User user)
        {
            var attachment = GetAttachment(id);
            CheckRights(attachment.ProjectId, user, AccessType.Read);
            // Returns the file's stream together with its record, as the file service gives them.
            return _fileService.Get(attachment.FileId);
        }

        public void DeleteAttachment(long id, User user)
        {
            var attachment = GetAttachment(id);
            CheckRights(attachment.ProjectId, user, AccessType.Edit);
            _attachmentRepository.Delete(id);
            // Only task attachments recount: the task flag is cleared once its last attachment is
            // gone.
            if (attachment.EntityType == EntityTypes.ProjectTask && !_attachmentRepository.Get(new List<long> { attachment.EntityId }, EntityTypes.ProjectTask).Any())
                _taskRepository.UpdateHasAttachment(attachment.EntityId, false);
        }

        #endregion

        #region tasks

        public List<ProjectTaskModel> Get(GetProjectTaskRequest request)
        {
            // Changes request.ProjectIds, so the caller sees the narrowed list after the call.
            LimitToAvailable(request);
            return _taskRepository.Get(request).Select(Map).ToList();
        }

        public List<Counters> GetCounters(GetProjectTaskRequest request)
        {
            LimitToAvailable(request);
            return _taskRepository.GetCounters(request);
        }

        public ProjectTaskModel GetTask(long id, User user)
        {
            // The private GetTask throws NotFound first; GetTaskFull then checks Read.
            return GetTaskFull(GetTask(id), user);
        }

        public ProjectTaskModel GetTask(string key, User user)
        {
            var task = _taskRepository.Get(key);
            if (task == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Task not found {key}");

            return GetTaskFull(task, user);
        }

        public ProjectTaskModel Save(ProjectTaskModel model, User user)
        {
            ProjectTask old = null;
            // An existing task keeps its stored project, whatever ProjectId the model carries, so
            // tasks cannot be moved between projects here.
            if (model.Id > 0)
            {
                old = GetTask(model.Id);
                model.ProjectId = old.ProjectId;
            }

            var project = CheckRights(model.ProjectId, user, AccessType.Edit);
            var task = Map(model);
            task.Updated = DateTime.UtcNow;
            if (old == null)
            {
                task.AuthorId = task.AuthorId == 0 ? user.Id : task.AuthorId;
                // Keys join the project key and the project's next number; for example, key WEB
                // and next number 42 give WEB-42.
                task.Key = $"{project.Key}-{_projectRepository.GetNextId(project.Id)}";
                task.Order = _taskRepository.GetNextOrder(project.Id);
            }
            else
            {
                // Key, order, author, creation stamp and the Has flags are kept from the stored
                // task; these change only through their own methods.
                task.Key = old.Key;
                task.Order = old.Order;
                task.AuthorId = old.AuthorId;
                task.Timestamp = old.Timestamp;
                task.HasAttachments = old.HasAttachments;
                task.HasLinks = old.HasLinks;
                task.HasAttributes = old.HasAttributes;
            }

            _taskRepository.Save(task);

            // Exactly one activity is recorded per save, in this order of precedence: creation, a
            // new non-null performer, a status change, and otherwise a general change. Changing
            // performer and status together records only Assign.
            if (old == null)
            {
                AddActivity(new ProjectTaskActivity { Type = ProjectTaskActivityType.Issue, Description = task.Title }, task, user, null);
            }
            else if (old.PerformerId != task.PerformerId && task.PerformerId != null)
            {
                AddActivity(new ProjectTaskActivity { Type = ProjectTaskActivityType.Assign, Description = task.Title }, task, user, old);
            }
            else if (old.Status != task.Status)
            {
                AddActivity(new ProjectTaskActivity { Type = ProjectTaskActivityType.Status, Description = task.Status?.ToString() }, task, user, old);
            }
            else
            {
                // The change list may be empty when neither title nor description changed, and a
                // Change activity is still recorded.
                var changes = new List<ChangeItem>();
                if (old.Title != task.Title)
                    changes.Add(new ChangeItem { OldValue = old.Title, NewValue = task.Title });
                if (old.Description != task.Description)
                    changes.Add(new ChangeItem { OldValue = old.Description, NewValue = task.Description });
                AddActivity(new ProjectTaskActivity { Type = ProjectTaskActivityType.Change, Description = task.Title, ChangeItems = changes }, task, user, old);
            }

            return Map(task);
        }

        public void DeleteTask(long id, User user)
        {
            var task = GetTask(id);
            CheckRights(task.ProjectId, user, AccessType.Edit);
            _taskRepository.DeleteLinkByTaskIds(new List<long> { id });
            _attachmentRepository.Delete(id, EntityTypes.ProjectTask);
            _taskRepository.Delete(new List<long> { id });
        }

        public void UpdateTaskStatus(long id, long? status, User user)
        {
            var task = GetTask(id);
            CheckRights(task.ProjectId, user, AccessType.Edit);
            // Mapping there and back copies the task before its status is changed in place, so the
            // message carries the previous state.
            var old = Map(Map(task));
            task.Status = status;
            task.Updated = DateTime.UtcNow;
            _taskRepository.Save(task);
            AddActivity(new ProjectTaskActivity { Type = ProjectTaskActivityType.Status, Description = status?.ToString() }, task, user, old);
        }

        public void UpdateOrder(long id, long order, User user)
        {
            var task = GetTask(id);
            CheckRights(task.ProjectId, user, AccessType.Edit);
            _taskRepository.UpdateOrder(task.ProjectId, id, order);
        }

        public List<ProjectTaskType> GetTypes(long projectId, User user)
        {
            CheckRights(projectId, user, AccessType.Read);
            return _taskRepository.GetTypes(projectId);
        }

        public ProjectTaskType Save(ProjectTaskType type, User user)
        {
            // A type without ProjectId is checked as project 0, which fails with NotFound unless
            // such a project exists.
            CheckRights(type.ProjectId ?? 0, user, AccessType.Edit);
            return _taskRepository.Save(new List<ProjectTaskType> { type }).First();
        }

        public void DeleteTypes(List<long> ids, User user)
        {
            // Every type is checked before anything is deleted, so one type in a project without
            // Edit stops the whole batch.
            foreach (var type in _taskRepository.GetTypesByIds(ids))
            {
                CheckRights(type.ProjectId ?? 0, user, AccessType.Edit);
            }

            _taskRepository.DeleteTypes(ids);
        }

        #endregion

        #region activities, attributes, links

        public List<ProjectTaskActivity> Get(ProjectTaskActivityRequest request)
        {
            var task = GetTask(request.TaskId);
            // Rights are checked for request.User, which the caller must set.
            CheckRights(task.ProjectId, request.User, AccessType.Read);
            return _activityRepository.Get(request);
        }

        public ProjectTaskActivity Save(ProjectTaskActivity activity, User user)
        {
            var task = GetTask(activity.TaskId);
            // Comment is the right needed here, so users who may comment can add activities.
            CheckRights(task.ProjectId, user, AccessType.Comment);
            // Changing an existing activity is allowed only for its author; a new one has Id 0 and
            // skips this check.
            if (activity.Id > 0 && GetActivity(activity.Id).AuthorId != user.Id)
                throw new ApiException(ApiStatusCode.AccessDenied, $"Activity {activity.Id} belongs to another user");

            if (activity.Type == 0)
                activity.Type = ProjectTaskActivityType.Comment;

            // Goes through AddActivity, so the author becomes the caller and a change message is
            // published.
            return AddActivity(activity, task, user, null);
        }

        public void DeleteActivity(List<long> ids, User user)
        {
            // All ids are checked before any deletion, so one activity by another user rejects the
            // whole batch; an unknown id throws NotFound.
            foreach (var id in ids)
            {
                if (GetActivity(id).AuthorId != user.Id)
                    throw new ApiException(ApiStatusCode.AccessDenied, $"Activity {id} belongs to another user");
            }

            _activityRepository.Delete(ids);
        }

        public ProjectTaskAttributeValue SaveAttributeValue(ProjectTaskAttributeValue value, User user)
        {
            var task = GetTask(value.TaskId);
            CheckRights(task.ProjectId, user, AccessType.Edit);
            // AttributeId 0 means a new attribute: its definition is first created from Name and
            // ValueType, and its id is used for the value.
            if (value.AttributeId == 0)
                value.AttributeId = _attributeRepository.Save(new ProjectTaskAttribute { Name = value.Name, ValueType = value.ValueType }).Id;

            _attributeRepository.Save(value);
            _taskRepository.UpdateHasAttribute(task.Id, true);
            return value;
        }

        public void DeleteAttributeFromTask(long id, long attributeId, User user)
        {
            var task = GetTask(id);
            CheckRights(task.ProjectId, user, AccessType.Edit);
            _attributeRepository.DeleteValue(id, attributeId);
            // The flag is recomputed from the values left, so it turns false only when the task
            // has none.
            _taskRepository.UpdateHasAttribute(id, _attributeRepository.GetByTaskId(id).Any());
        }

        public ProjectTaskLink SaveLink(ProjectTaskLink link, User user)
        {
            var from = GetTask(link.FromId);
            var to = GetTask(link.ToId);
            // Edit is needed on the source project but only Read on the target, so tasks may link
            // to readable tasks in other projects. The link is stored under the source project.
            CheckRights(from.ProjectId, user, AccessType.Edit);
            CheckRights(to.ProjectId, user, AccessType.Read);

            link.ProjectId = from.ProjectId;
            _taskRepository.SaveLink(link);
            _taskRepository.UpdateHasLink(from.Id, true);
            _taskRepository.UpdateHasLink(to.Id, true);
            return link;
        }

        public List<ProjectTaskLink> GetLinks(List<long> taskIds, User user)
        {
            // Each distinct project of the given tasks needs Read.
            foreach (var projectId in _taskRepository.Get(taskIds).Select(x => x.ProjectId).Distinct())
            {
                CheckRights(projectId, user, AccessType.Read);
            }

            var links = _taskRepository.GetLinks(taskIds);
            // Both ends of every link are loaded in one query and attached; an end the repository
            // does not return stays null.
            var tasks = _taskRepository.Get(links.SelectMany(x => new[] { x.FromId, x.ToId }).Distinct().ToList()).ToDictionary(x => x.Id);
            foreach (var link in links)
            {
                link.From = tasks.GetValueOrDefault(link.FromId);
                link.To = tasks.GetValueOrDefault(link.ToId);
            }

            return links;
        }

        public void DeleteLinks(long id, User user)
        {
            var link = _taskRepository.GetLinkById(id);
            if (link == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Link not found {id}");

            // Rights are checked on the link's stored project, which SaveLink sets to the source
            // task's project.
            CheckRights(link.ProjectId, user, AccessType.Edit);
            _taskRepository.DeleteLink(new List<long> { id });
        }

        public List<ProjectAttributeLink> GetAttLinks(long projectId, User user)
        {
            CheckRights(projectId, user, AccessType.Read);
            return _attributeRepository.Get(projectId, null);
        }

        public ProjectAttributeLink Save(ProjectAttributeLink link, User user)
        {
            CheckRights(link.ProjectId, user, AccessType.Edit);
            // As with task values, AttributeId 0 creates the attribute definition first.
            if (link.AttributeId == 0)
                link.AttributeId = _attributeRepository.Save(new ProjectTaskAttribute { Name = link.Name, ValueType = link.ValueType }).Id;

            return _attributeRepository.Save(link);
        }

        public void DeleteAttribute(long projectId, long attributeId, User user)
        {
            CheckRights(projectId, user, AccessType.Edit);
            _attributeRepository.Delete(projectId, attributeId);
        }

        #endregion

        #region helpers

        List<Project> GetAvailableProjects(User user)
        {
            // Owned projects come first, then projects the user has rights rows for. Shared ids
            // that are also owned are dropped and duplicates removed, so no project appears twice.
            var projects = _projectRepository.GetByUserId(user.Id);
            var sharedIds = _userAccessRightsRepository.GetByUser(new List<long> { user.Id }, EntityTypes.Project)
                .Select(x => x.EntityId).Except(projects.Select(x => x.Id)).Distinct().ToList();
            if (sharedIds.Any())
                projects.AddRange(_projectRepository.Get(sharedIds));

            return projects;
        }

        void LimitToAvailable(GetProjectTaskRequest request)
        {
            var available = GetAvailableProjects(request.User).Select(x => x.Id).ToList();
            // Requested ids are cut to the visible ones, and a null or empty request means every
            // visible project; for example, requested {5,9} with visible {9,12} gives {9}.
            request.ProjectIds = request.ProjectIds.FastAny() ? request.ProjectIds.Intersect(available).ToList() : available;
            // When nothing is left, the list becomes {0} rather than empty, so the query always
            // gets at least one id; for example, requested {5} with visible {9} gives {0}.
            if (!request.ProjectIds.Any())
                request.ProjectIds = new List<long> { 0 };
        }

        Project CheckRights(long projectId, User user, AccessType accessType)
        {
            // Returns the loaded project so callers need not read it again.
            var project = _projectRepository.Get(new List<long> { projectId }).FirstOrDefault();
            if (project == null)
                throw new ApiException(ApiStatusCode.NotFound, $"Project not found {projectId}");

            CheckRights(project, user, accessType);
            return project;
        }

        void CheckRights(Project project, User user, AccessType accessType)
        {
            // No access at all, or one that HasRights rejects for the needed type, ends in
            // AccessDenied naming the user, the right and the project.
            if (GetAccessType(project, user) is not { } access || !access.HasRights(accessType))
                throw new ApiException(ApiStatusCode.AccessDenied, $"User {user.Id} has no {accessType} rights to project {project.Id}");
        }

        AccessType? GetAccessType(Project project, User user)
        {
            // Owners get FullAccess without a rights lookup.
            if (project.OwnerId == user.Id)
                return AccessType.FullAccess;

            var rights = _accessRightsService.GetRights(new List<long> { project.Id }, user, EntityTypes.Project);
            // Null when the user has no rights entry, or one marked without access; callers treat
            // null as no access.
            return rights.TryGetValue(project.Id, out var right) && right.HasAccess ? right.Type : null;
        }

        ProjectTaskActivity AddActivity(ProjectTaskActivity activity, ProjectTask task, User user, ProjectTask old)
        {
            activity.TaskId = task.Id;
            activity.ProjectId = task.ProjectId;
            activity.AuthorId = user.Id;
            // Json is filled from ChangeItems only when the caller left it null, and stays null
            // when there are no change items.
            activity.Json ??= activity.ChangeItems == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(activity.ChangeItems);
            // The activity is saved before publishing, so the message carries the saved activity;
            // old is null for new tasks and plain comments.
            _activityRepository.Save(activity);
            _mqService.Publish(new ProjectTaskChangedMessage
            {
                ProjectTaskActivity = activity,
                ProjectTask = task,
                User = user,
                OldProjectTask = old
            });
            return activity;
        }

        /// <summary>
        /// This lookup and the three below throw NotFound instead of returning null, so callers use
        /// the result directly.
        /// </summary>
        ProjectTask GetTask(long id)
        {
            return _taskRepository.Get(id) ?? throw new ApiException(ApiStatusCode.NotFound, $"Task not found {id}");
        }

        ProjectTaskActivity GetActivity(long id)
        {
            return _activityRepository.Get(id) ?? throw new ApiException(ApiStatusCode.NotFound, $"Activity not found {id}");
        }

        ProjectSprint GetSprint(long id)
        {
            return _sprintRepository.Get(id) ?? throw new ApiException(ApiStatusCode.NotFound, $"Sprint not found {id}");
        }

        ProjectAttachment GetAttachment(long id)
        {
            return _attachmentRepository.Get(id) ?? throw new ApiException(ApiStatusCode.NotFound, $"Attachment not found {id}");
        }

        ProjectTaskModel GetTaskFull(ProjectTask task, User user)
        {
            // Read is checked before anything else is loaded.
            CheckRights(task.ProjectId, user, AccessType.Read);
            var model = Map(task);
            model.Activities = _activityRepository.Get(new ProjectTaskActivityRequest { TaskId = task.Id, User = user });
            // Only the task's own attachments are loaded here, not those on its activities.
            model.Attachments = _attachmentRepository.Get(new List<long> { task.Id }, EntityTypes.ProjectTask);
            // GetLinks repeats the Read check for this task's project.
            model.Links = GetLinks(new List<long> { task.Id }, user);
            model.Attributes = _attributeRepository.GetByTaskId(task.Id);
            // Subtasks are the tasks in the same project with this task as parent, mapped without
            // their own details.
            model.SubTasks = _taskRepository.Get(new GetProjectTaskRequest { ProjectIds = new List<long> { task.ProjectId }, ParentId = task.Id }).Select(Map).ToList();
            return model;
        }

        ProjectModel Map(Project project, User user)
        {
            // AccessType costs one rights lookup per project for users who are not the owner.
            // Children starts empty for GetProjects to fill.
            return new ProjectModel
            {
                Id = project.Id,
                Name = project.Name,
                Description = project.Description,
                Color = project.Color,
                ImageId = project.ImageId,
                Key = project.Key,
                CustomerId = project.CustomerId,
                Type = project.Type,
                OwnerId = project.OwnerId,
                Order = project.Order,
                Flags = project.Flags,
                ParentId = project.ParentId,
                IconId = project.IconId,
                TemplateId = project.TemplateId,
                Status = project.Status,
                Timestamp = project.Timestamp,
                AccessType = GetAccessType(project, user) ?? AccessType.None,
                Children = new List<ProjectModel>()
            };
        }

        ProjectModel MapFull(Project project, User user)
        {
            var model = Map(project, user);
            // Statuses go through GetStatusTypes, which checks Read again and falls back to the
            // defaults when the project has none.
            model.Sprints = _sprintRepository.Get(new GetProjectTaskRequest { ProjectIds = new List<long> { project.Id }, User = user });
            model.TaskStatuses = GetStatusTypes(new ProjectEntityStatusesRequest { EntityIds = new List<long> { project.Id }, EntityType = EntityTypes.Project }, user);
            model.TaskTypes = _taskRepository.GetTypes(project.Id);
            // UserIds comes from the rights rows, the same list Save compares against.
            model.UserIds = _userAccessRightsRepository.UsersByEntity(EntityTypes.Project, project.Id);
            return model;
        }

        /// <summary>
        /// A field-for-field copy. It and the reverse Map below must list the same fields, since
        /// UpdateTaskStatus clones a task by mapping there and back.
        /// </summary>
        static ProjectTaskModel Map(ProjectTask task)
        {
            return new ProjectTaskModel
            {
                Id = task.Id,
                TypeId = task.TypeId,
                AuthorId = task.AuthorId,
                ParentId = task.ParentId,
                PerformerId = task.PerformerId,
                PerformerRoleId = task.PerformerRoleId,
                Priority = task.Priority,
                Order = task.Order,
                Status = task.Status,
                Key = task.Key,
                Title = task.Title,
                Description = task.Description,
                SprintId = task.SprintId,
                ProjectId = task.ProjectId,
                Timestamp = task.Timestamp,
                Updated = task.Updated,
                StartDate = task.StartDate,
                EndDate = task.EndDate,
                DueDate = task.DueDate,
                Estimated = task.Estimated,
                TimeLeft = task.TimeLeft,
                TimeSpent = task.TimeSpent,
                HasLinks = task.HasLinks,
                HasAttributes = task.HasAttributes,
                HasAttachments = task.HasAttachments
            };
        }

        static ProjectTask Map(ProjectTaskModel model)
        {
            return new ProjectTask
            {
                Id = model.Id,
                TypeId = model.TypeId,
                AuthorId = model.AuthorId,
                ParentId = model.ParentId,
                PerformerId = model.PerformerId,
                PerformerRoleId = model.PerformerRoleId,
                Priority = model.Priority,
                Order = model.Order,
                Status = model.Status,
                Key = model.Key,
                Title = model.Title,
                Description = model.Description,
                SprintId = model.SprintId,
                ProjectId = model.ProjectId,
                Timestamp = model.Timestamp,
                Updated = model.Updated,
                StartDate = model.StartDate,
                EndDate = model.EndDate,
                DueDate = model.DueDate,
                Estimated = model.Estimated,
                TimeLeft = model.TimeLeft,
                TimeSpent = model.TimeSpent,
                HasLinks = model.HasLinks,
                HasAttributes = model.HasAttributes,
                HasAttachments = model.HasAttachments
            };
        }

        #endregion
    }
}
