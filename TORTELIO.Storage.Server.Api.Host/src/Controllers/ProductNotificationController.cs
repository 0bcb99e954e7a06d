/*
 * Stores and returns a single product-wide notification, kept as JSON under one fixed key, and
 * only when the service runs as SaaS. Get turns the stored JSON back into a ProductNotification.
 * Post is limited to authenticated admins; it serializes the whole request and saves it with an
 * enabled flag copied out beside the JSON.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;
using TORTELIO.Storage.Server.Services.Impl.Helpers;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [ApiController]
    [Route("api/v1/[controller]")]
    public class ProductNotificationController : BaseControllerV2
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IProductNotificationRepository _productNotificationRepository;

        /// <summary>
        /// Every read and write uses this one key, so each Post targets the same record that Get
        /// reads.
        /// </summary>
        private string NotifyKey => "ProductNotification";

        public ProductNotificationController(IMessageSettingsService messageSettingsService,
            IProductNotificationRepository productNotificationRepository)
        {
            _messageSettingsService = messageSettingsService;
            _productNotificationRepository = productNotificationRepository;
        }

        [HttpGet("")]
        public IActionResult Get()
        {
            if (!SaasHelper.IsSaas(_messageSettingsService))
            {
                throw new ApiException(ApiStatusCode.Error, ErrorCodes.GeneralErrors.NoRights, "");
            }

            ProductNotificationContainer container = _productNotificationRepository.Get(NotifyKey);
            // With nothing stored yet, an empty ProductNotification is returned rather than a
            // not-found result.
            return Ok(container != null ? JsonConvert.DeserializeObject<ProductNotification>(container.Json) : new ProductNotification());
        }

        [Authorize]
        [HttpPost("")]
        public IActionResult Post([FromBody] ProductNotification request)
        {
            // The checks run in this order, so a missing body or UpdateInfo reports EmptyParameter
            // even for a caller who would fail the SaaS or admin check.
            if (request?.UpdateInfo == null)
            {
                throw new ApiException(ApiStatusCode.Error, ErrorCodes.GeneralErrors.EmptyParameter, "");
            }

            if (!SaasHelper.IsSaas(_messageSettingsService))
            {
                throw new ApiException(ApiStatusCode.Error, ErrorCodes.GeneralErrors.NoRights, "");
            }

            if (!CurrentUser.IsAdmin())
            {
                throw new ApiException(ApiStatusCode.Error, ErrorCodes.GeneralErrors.NoRights, "");
            }

            // IsEnabled is kept on the container outside the JSON as well. Request and UpdateInfo
            // are already known to be non-null here, so the fallback to false never applies.
            _productNotificationRepository.Save(new ProductNotificationContainer
            {
                Json = JsonConvert.SerializeObject(request),
                Key = NotifyKey,
                IsEnabled = request?.UpdateInfo?.IsEnabled ?? default(Boolean)
            });
            return Ok();
        }
    }
}
