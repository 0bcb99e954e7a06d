/*
 * Serves the current user's notifications in pages and records how far that user has read. Every
 * call passes CurrentIdentity.User to the notification service, which does the lookup and the read
 * marking, while the controller only pages the results and maps them to NotificationModel.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Services.Impl.Notifications;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class NotificationsController : BaseController
    {
        private readonly INotificationService _notificationService;

        public NotificationsController(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        [HttpGet]
        public IEnumerable<NotificationModel> Get(int? offset, int? size)
        {
            return GetLocal(offset, size);
        }

        /// <summary>
        /// Paging defaults to offset 0 and size 20, so offset 40 with no size returns items 41 to
        /// 60 of the service's sequence.
        /// </summary>
        private IEnumerable<NotificationModel> GetLocal(int? offset = null, int? size = null)
        {
            return _notificationService
                .Get(CurrentIdentity.User).Skip(offset ?? 0).Take(size ?? 20)
                .ToNotificationModels();
        }

        private IEnumerable<NotificationModel> GetByTypeLocal(
            NotificationType type,
            int? offset = null,
            int? size = null)
        {
            return _notificationService
                .Get(CurrentIdentity.User, type).Skip(offset ?? 0).Take(size ?? 20)
                .ToNotificationModels();
        }

        /// <summary>
        /// The result is always true once MarkAsRead returns, and a failure in the service surfaces
        /// as an exception instead of false.
        /// </summary>
        [HttpGet("markasread")]
        public bool MarkAsRead(long maxId)
        {
            _notificationService.MarkAsRead(maxId, CurrentIdentity.User);
            return true;
        }
    }
}
