/*
 * Creates and resolves short links. Signed-in users save a link, or fetch the one for an entity,
 * through IShortLinkService. The anonymous Get looks the uid up in the repository and answers with
 * a small HTML page whose script replaces the browser location with the stored URL.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using System.Text.Encodings.Web;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ShortLinkController : BaseController
    {
        private readonly IShortLinkService _shortLinkService;
        private readonly IShortLinkRepository _shortLinkRepository;
        
        /// <summary>
        /// Format template with a single placeholder for the target URL; any literal brace added
        /// here must be doubled, or string.Format will throw.
        /// </summary>
        private string _html = "<html><body>" +
                               "<form>" +
                               "<div></div>" +
                               "</form>" +
                               "<script>window.location.replace(\"{0}\"); </script>" +
                               "</body>" +
                               "</html>";

        public ShortLinkController(IShortLinkService shortLinkService, IShortLinkRepository shortLinkRepository)
        {
            _shortLinkService = shortLinkService;
            _shortLinkRepository = shortLinkRepository;
        }

        [Authorize]
        [HttpGet]
        [Route("Entity")]
        public IActionResult Get(EntityTypes entityType, long entityId)
        {
	        var response  = _shortLinkService.GetBy(entityId, entityType, CurrentUser);
            return Ok(response);
        }
        
        [AllowAnonymous]
        [HttpGet]
        [Route("")]
        public IActionResult Get(string uid)
        {
            // An empty or missing uid answers 400 before any lookup.
            if (string.IsNullOrEmpty(uid))
                return BadRequest();
            var shortLink = _shortLinkRepository.Get(uid);
            
            if (shortLink == null)
                return NotFound(uid ?? "");
            
            var res = new ContentResult
            {
	            Content = string.Format(_html, JavaScriptEncoder.Default.Encode(shortLink.Url ?? "")),
	            ContentType = "text/html",
	            StatusCode = 200
            };
				
            return res;
        }
        
        [Authorize]
        [HttpPost]
        [Route("")]
        public IActionResult Save([FromBody]ShortLink request)
        {
            if (request == null)
                return BadRequest();

            var result = _shortLinkService.Save(request, CurrentUser);

            return Ok(result);
        }
        
        [Authorize]
        [HttpDelete]
        [Route("Delete")]
        public IActionResult Delete(long id)
        {
	        return BadRequest();
        }
    }
}
