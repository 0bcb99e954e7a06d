/*
 * Serves the current user's tasks over HTTP. It can list them by id, by status or as the active
 * set, download a file linked to a task, save tasks and change a task's status. Every repository
 * call is scoped by the current user's id. CheckRights treats a positive id that the repository
 * does not return for that user as no access. Save accepts one task type only and passes it
 * through that check before storing.
 */
using System;
using System.Linq;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;
using TORTELIO.Storage.Server.Services.Files;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
	[Authorize]
	[Route("api/v1/[controller]")]
	public class UserTaskController : BaseController
	{
		private readonly ITaskRepository _taskRepository;

		private readonly IFileService _fileService;

		public UserTaskController(
			ITaskRepository taskRepository,
			IFileService fileService)
		{
			_taskRepository = taskRepository;
			_fileService = fileService;
		}

		[HttpGet]
		[Route("Download")]
		public IActionResult Download(long id)
		{
			// Only the first link returned for this task and user is used. An empty result answers
			// 404 with a message.
			var taskLink = _taskRepository.GetLinks(id, CurrentUser.Id).FirstOrDefault();
			if (taskLink == null)
			{
				return StatusCode(404, "File does not found");
			}

			var fileData = _fileService.Get(taskLink.FileId);
			// The file service returns a pair of stream and file description. A null pair and a
			// null stream both end in a bare 404.
			var stream = fileData?.Item1;
			var file = fileData?.Item2;

			if (stream == null)
			{
				return StatusCode(404);
			}

			// Range processing lets clients fetch parts of the file. FileDownloadName sets the
			// name the client is offered for saving.
			var fileContentResult = new FileStreamResult(stream, file.MimeType)
			{
				FileDownloadName = file.Name,
				EnableRangeProcessing = true
			};

			return fileContentResult;
		}

		[HttpGet]
		[Route("")]
		public IActionResult Get(UserTaskStatus? status = default, long? id = default)
		{
			// Precedence is id first, then status. With neither given, the active tasks are
			// returned.
			if (id != null)
			{
				return Ok(_taskRepository.Get(CurrentUser.Id, id.Value));
			}

			if (status != null)
			{
				return Ok(_taskRepository.Get(CurrentUser.Id, status.Value));
			}

			return Ok(_taskRepository.GetActive(CurrentUser.Id));
		}

		[HttpPost]
		[Route("")]
		public IActionResult Save([FromBody]UserTask task)
		{
			if (task == null)
			{
				return BadRequest();
			}

			switch (task.Type)
			{
				case UserTaskType.ELMA:
					{
						var id = task.Id;

						// An id of zero or less skips the lookup, so a new task is saved without a
						// rights check. A positive id must belong to the current user or the call
						// throws.
						CheckRights(id, CurrentUser);

						return Ok(_taskRepository.Save(task));
					}
				default:
					throw new ApiException(ApiStatusCode.IncorrectComplexQuery, $"Unsupported task type {task.Type}");
			}
		}

		/// <summary>
		/// Returns the stored task for a positive id that the user can see, or null for an id of
		/// zero or less, since nothing stored exists to check.
		/// </summary>
		private UserTask CheckRights(long taskId, User user)
		{
			UserTask task = null;
			if (taskId > 0)
			{
				task = _taskRepository.Get(user.Id, taskId);
				if (task == null)
				{
					throw new ApiException(ApiStatusCode.DoesNotHaveContent, $"User does not have access to task { taskId }");
				}
			}
			
			return task;
		}

		[HttpPut]
		[Route("")]
		public IActionResult UpdateStatus(long taskId, UserTaskStatus status)
		{
			// Zero is rejected up front because CheckRights returns no task for it, and there
			// would be nothing to set the status on.
			if (taskId == 0)
			{
				return BadRequest();
			}

			var task = CheckRights(taskId, CurrentUser);
			// The status is changed on the task as loaded for this user, and the whole task is
			// saved back.
			task.Status = status;

			return Ok(_taskRepository.Save(task));
		}

		[HttpGet]
		[Route("All")]
		public IActionResult All(UserTaskType? type = null, long? parentId = null)
		{
			return Ok(_taskRepository.GetAll(CurrentUser.Id));
		}
	}
}
