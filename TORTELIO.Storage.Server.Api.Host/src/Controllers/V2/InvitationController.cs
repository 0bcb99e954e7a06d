/*
 * Serves invitation endpoints under api/v2/Invitation: list, create, validate, delete and update.
 * Each action hands its input to the injected confirm service, usually with CurrentUser from the
 * base controller, and wraps or returns the service result. List and the query-string Link first
 * require CurrentUser.IsAdmin() and otherwise throw ApiException with NoRights. The other actions
 * pass their input straight to the service. Validate has no Authorize attribute, so it is
 * reachable without signing in.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Services.Impl.Confirms;
using System;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    /// <summary>
    /// The [controller] token resolves to Invitation, so every action below is routed under
    /// api/v2/Invitation.
    /// </summary>
    [Route("api/v2/[controller]")]
    public class InvitationController : BaseControllerV2
    {
        private readonly IConfirmService _confirmService;

        public InvitationController(IConfirmService confirmService)
        {
            _confirmService = confirmService;
        }

        /// <summary>
        /// Возвращает список приглашений в контексте текущего пользователя
        /// </summary>
        /// <param name="customerId">Идентификатор клиента, может быть указан только для Суперадмина.</param>
        [HttpGet]
        [Route("")]
        [Authorize]
        public IActionResult List([FromQuery] int? customerId)
        {
            if (!CurrentUser.IsAdmin())
                throw new ApiException(ApiStatusCode.CurrentUserNotAuthorized, ErrorCodes.GeneralErrors.NoRights, "NoRights");

            // A null customerId falls back to the caller's own CustomerId. For example, an admin
            // of customer 7 who omits the parameter gets customer 7's invitations.
            var result = _confirmService.GetInvitations(CurrentUser, customerId ?? CurrentUser.CustomerId);

            // Wrapping the list gives the JSON body an items property instead of a bare array.
            return Ok(new { items = result });            
        }

        /// <summary>
        /// Создает и возвращает приглашение для присоединения к клиенту пользователя
        /// </summary>
        /// <param name="name">Имя для приглашения</param>
        /// <param name="date">Дата окончания работы приглашения</param>
        [Obsolete(@"Удалить как перейдут на Post")]
        [HttpGet]
        [Route("link")]
        [Authorize]
        public IActionResult Link([FromQuery] string name, DateTime? date)
        {
            if (!CurrentUser.IsAdmin())
                throw new ApiException(ApiStatusCode.CurrentUserNotAuthorized, ErrorCodes.GeneralErrors.NoRights, "NoRights");

            var result = _confirmService.CreateInvitation(CurrentUser, name, date);

            // The result goes in a link property, the same response shape PostLink uses.
            return Ok(new { link = result });
        }

        /// <summary>
        /// Создает и возвращает приглашение для присоединения к клиенту пользователя
        /// </summary>
        /// <param name="data">Входящие данные</param>
        [HttpPost]
        [Route("link")]
        [Authorize]
        public IActionResult PostLink([FromBody] InvitationData data)
        {
            // The whole InvitationData body goes to the service together with CurrentUser.
            var result = _confirmService.CreateInvitation(CurrentUser, data);

            return Ok(new { link = result });
        }


        /// <summary>
        /// Проверяет корректность приглашения по уникальному коду и возвращает данные приглашения
        /// </summary>
        /// <param name="code">Уникальный код приглашения</param>
        [HttpGet]
        [Route("validate")]
        public IActionResult Validate([FromQuery] string code)
        {
            // Whatever the service returns for the code is sent back unchanged as the response
            // body.
            var result = _confirmService.ValidateInvitation(code);

            return Ok(result);
        }


        /// <summary>
        /// Удаляет приглашения по его идентификатору
        /// </summary>
        /// <param name="code">Уникальный код приглашения</param>
        [Authorize]
        [HttpDelete]
        [Route("")]
        public IActionResult Delete([FromQuery] string code)
        {
            // The invitation is addressed by its code string. An empty 200 is returned only if the
            // service call completes without throwing.
            _confirmService.DeleteInvitation(code, CurrentUser);
            return Ok();
        }

        /// <summary>
        /// Обновляет существующий инвайт
        /// </summary>
        /// <param name="data">Данные</param>
        [HttpPost, Authorize]
        [Route("")]
        public IActionResult Update([FromBody] InvitationData data)
        {
            // As with Delete, the body and CurrentUser go to the service, and success yields an
            // empty 200.
            _confirmService.UpdateInvitation(data, CurrentUser);
            return Ok();
        }
    }
}
