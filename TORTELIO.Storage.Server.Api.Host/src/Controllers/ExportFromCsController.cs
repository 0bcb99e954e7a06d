/*
 * Starts admin-only export jobs by publishing messages on the bus rather than doing the work
 * inside the request. Most endpoints first save a UserTask in Run status for the current user.
 * They then publish an ExportDataFromCsMessage that carries the task id and a fresh Guid, so the
 * consumer's work can be tied back to that task. The variants differ only in the flags and the
 * source user id they set. StartMail publishes a different message and saves no task. Callers who
 * are not admins get an ApiException with Conflict status.
 */
using System;
using Bralanor.Msa.Autofac;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ExportFromCsController : BaseController
    {
        private readonly ISimpleBus _simpleBus;
        private readonly ITaskRepository _taskRepository;

        public ExportFromCsController(ISimpleBus simpleBus, ITaskRepository taskRepository)
        {
            _simpleBus = simpleBus;
            _taskRepository = taskRepository;
        }

        [HttpGet]
        [Route("Start")]
        public IActionResult Start()
        {
            if (!CurrentUser.IsAdmin())
            {
                // Of the admin checks in this controller, only this one gives the exception a
                // message text.
                throw new ApiException(ApiStatusCode.Conflict, "Only admin");
            }

            // The task is saved before the message is published so that its id can travel in the
            // message. If publishing throws, nothing here undoes the saved task, which stays in
            // Run status.
            var task = this.SaveTask();

            _simpleBus.Publish(new ExportDataFromCsMessage
            {
                Guid = Guid.NewGuid().ToString(),
                User = CurrentUser, TaskId = task.Id
            });
            
            return Ok(task);
        }

        /// <summary>
        /// Records the current user as both owner and user, with status Run and type
        /// ExportDataFromCs. Every task-creating endpoint shares this method, so calendar and
        /// single-user exports produce tasks of the same type.
        /// </summary>
        private UserTask SaveTask()
        {
            return _taskRepository.Save(new UserTask
            {
                OwnerId = CurrentUser.Id,
                Status = UserTaskStatus.Run,
                UserId = CurrentUser.Id,
                Type = UserTaskType.ExportDataFromCs
            });
        }

        [HttpGet]
        [Route("StartSingleUser")]
        public bool StartSingleUser(String userId, bool onlyFiles = false)
        {
            if (!CurrentUser.IsAdmin())
            {
                throw new ApiException(ApiStatusCode.Conflict);
            }

            var task = this.SaveTask();
            _simpleBus.Publish(new ExportDataFromCsMessage
            {
                Guid = Guid.NewGuid().
                    ToString(), OnlyFiles = onlyFiles, User = CurrentUser, CsUserId = userId,
                    TaskId = task.Id
            });
            return true;
        }

        [HttpGet]
        [Route("StartCalendar")]
        public IActionResult StartCalendar(String userId = null)
        {
            if (!CurrentUser.IsAdmin())
            {
                throw new ApiException(ApiStatusCode.Conflict);
            }
            var task = this.SaveTask();

            _simpleBus.Publish(new ExportDataFromCsMessage
            {
                Guid = Guid.NewGuid().ToString(),
                User = CurrentUser,
                CalendarOnly = true,
                CsUserId = userId,
                TaskId = task.Id
            });
            
            return Ok(task);
        }

        [HttpGet]
        [Route("StartCalendarSingleUser")]
        public IActionResult StartCalendarSingleUser(String userId = null)
        {
            if (!CurrentUser.IsAdmin())
            {
                throw new ApiException(ApiStatusCode.Conflict);
            }

            // A missing or empty userId returns 200 with false, and no task is saved or message
            // published. Otherwise the behaviour matches StartCalendar.
            if (String.IsNullOrEmpty(userId))
            {
                return Ok(false);
            }
            var task = this.SaveTask();

            _simpleBus.Publish(new ExportDataFromCsMessage
            {
                Guid = Guid.NewGuid().ToString(),
                User = CurrentUser,
                CalendarOnly = true,
                CsUserId = userId,
                TaskId = task.Id
            });
            return Ok(task);
        }

        [HttpGet]
        [Route("StartMail")]
        public bool StartMail()
        {
            if (!CurrentUser.IsAdmin())
            {
                throw new ApiException(ApiStatusCode.Conflict);
            }

            // Only CalendarOnly is set on this message: it carries no task id, Guid or user.
            _simpleBus.Publish(new EmailStatusExportDataFromCsMessage
            {
                CalendarOnly = true
            });
            return true;
        }
    }
}
