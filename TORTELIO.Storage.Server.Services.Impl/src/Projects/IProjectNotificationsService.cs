/*
 * Notify takes an activity, a user and two ProjectTask values, task and old.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Projects;

namespace TORTELIO.Storage.Server.Services.Impl.Projects
{
	public interface IProjectNotificationsService
	{
		void Notify (ProjectTaskActivity projectTaskActivity, ProjectTask task, User user, ProjectTask old);
	}
}
