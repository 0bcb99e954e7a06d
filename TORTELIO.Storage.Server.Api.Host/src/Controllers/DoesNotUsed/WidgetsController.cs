/*
 * Returns the caller's widgets and lets the caller attach or detach a widget by id, logging each
 * change as a user action. Get maps the repository's widgets for the current user into
 * WidgetDataModel rows. Add and Remove are both HTTP GET actions. They return true once the
 * repository call returns, and any exception from the repository propagates instead of producing
 * false.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models.Widgets;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Dal.Widgets;
using TORTELIO.Storage.Server.Services.UserActions;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
    /// <summary>
    /// Obsolete with error set to true, so compiled references fail the build.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    [Obsolete("Delete", true)]
    public class WidgetsController : BaseController
    {
        private readonly IWidgetRepository _widgetRepository;
        private readonly IUserActionService _actionService;

        public WidgetsController(IWidgetRepository widgetRepository, IUserActionService actionService)
        {
            _widgetRepository = widgetRepository;
            _actionService = actionService;
		}

		[HttpGet]
        public WidgetDataModel[] Get()
        {
            var widgets =  _widgetRepository.Get(CurrentIdentity.User);
            // IsVisible comes only from whether the row has a UserId. A widget with UserId 7 shows
            // as visible, and one with a null UserId shows as hidden.
            return widgets.Select(x => new WidgetDataModel() {
                Id = x.Id,
                Name = x.Name,
                Type = x.Type,
                IsVisible = x.UserId.HasValue
            })
            .ToArray();
        }

		[HttpGet("[action]")]
		public bool Add(int id)
        {
			// The action is logged before the change, so the log can show an add that then failed.
			_actionService.LogUserActions(CurrentIdentity.UserId, UserActionType.AddNewWidget,
				new { id }, "Добавил новый виджет",
				EntityTypes.Unknown);
			_widgetRepository.Add(CurrentIdentity.User, id);
            return true;
        }

		[HttpGet("[action]")]
		public bool Remove(int id)
        {
			_actionService.LogUserActions(CurrentIdentity.UserId, UserActionType.RemoveWidget,
				new { id }, "Удалил виджет",
				EntityTypes.Unknown);
			// The widget is removed for the current user only, and any removal failure comes after
			// its log entry was already written.
			_widgetRepository.Remove(CurrentIdentity.User, id);
            return true;
        }
    }
}
