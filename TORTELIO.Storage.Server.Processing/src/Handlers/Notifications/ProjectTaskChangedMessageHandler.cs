/*
 * Forwards each project-task change message to the project notifications service. It passes the
 * activity, the new task, the acting user and the previous task in that order. The handler does no
 * other work.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Services.Impl.Projects;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    public sealed class ProjectTaskChangedMessageHandler: IMessageHandler<ProjectTaskChangedMessage>
    {
        private readonly IProjectNotificationsService _projectNotificationsService;

        public ProjectTaskChangedMessageHandler(IProjectNotificationsService projectNotificationsService)
        {
            _projectNotificationsService = projectNotificationsService;
        }

        public void Handle(ProjectTaskChangedMessage message)
        {
            _projectNotificationsService.Notify(
                message.ProjectTaskActivity,
                message.ProjectTask,
                message.User,
                message.OldProjectTask);
        }
    }
}
