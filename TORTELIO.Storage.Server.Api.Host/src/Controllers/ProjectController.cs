/*
 * Exposes project management over HTTP for signed-in users: projects, sprints, status types,
 * attachments and invite links. Each action checks the shape of its input and builds request or
 * entity objects. It then hands them to IProjectService, or to ILinkService for invites, always
 * passing the caller from CurrentUser. Several delete and lookup actions take either a single
 * query id or a ProjectMassRequest body, and the query id wins when both are given. Returned data
 * is whatever the services produce, wrapped in Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Projects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SprintModel = TORTELIO.Storage.Server.Contracts.Projects.ProjectSprint;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// Authorize on the class covers every action, and [controller] resolves to "Project", so all
    /// paths start with api/v1/Project.
    /// </summary>
    [Authorize]
    [Route ("api/v1/[controller]")]
    public class ProjectController: BaseController2
    {
        private readonly IProjectService _projectService;
        private readonly ILinkService _linkService;

        public ProjectController(IProjectService projectService, ILinkService linkService)
        {
            _projectService = projectService;
            _linkService = linkService;
        }

        [HttpGet]
        [Route("Items")]
        public IActionResult Items()
        {
            return Ok(_projectService.GetProjects(CurrentUser));
        }

        [HttpGet]
        [Route("AvailableStatuses")]
        public IActionResult AvailableStatuses(long id, EntityTypes entityType = EntityTypes.Project)
        {
            // Wraps the single query id in a one-element EntityIds list so this GET shares the
            // service call with the POST overload below; entityType defaults to Project.
            return Ok(_projectService.GetStatusTypes(new ProjectEntityStatusesRequest() { EntityIds = new List<long>() { id }, EntityType = entityType }, CurrentUser));
        }

        [HttpPost]
        [Route("SendInvite")]
        public IActionResult SendInvite(long id, string email, AccessType accessType = AccessType.ReadOnly,
            string password = null, DateTime? expirationDate = null)
        {
            var user = CurrentUser;
            // The caller is read once and rejected with AccessDenied before any link is created.
            if (user == null)
                throw new ApiException(ApiStatusCode.AccessDenied);
            
            // The lifetime is NoLimit, but an optional ExpirationDate and Password are passed
            // through; a fresh GUID per call means repeated invites to the same email produce
            // distinct links.
            var linkItem = new LinkItem()
            {
                EntityId = id,
                LifeTime = LinkLifeTimeType.NoLimit,
                AccessType = accessType,
                EntityType = EntityTypes.Project,
                Uid = Guid.NewGuid().ToString(),
                Password = password,
                ExpirationDate = expirationDate
            };
            
            // The link must exist first because SendInvite receives the created link; the response
            // body is its Link value.
            var link = _linkService.CreateLink(linkItem, user);
            _projectService.SendInvite(link, email, user);
            return Ok(link.Link);
        }
        
        [HttpGet]
        [Route("GetDefaultStatuses")]
        public IActionResult GetDefaultStatuses(EntityTypes entityType = EntityTypes.Project)
        {
            // Same request as the GET AvailableStatuses, but with the single id fixed to 0; the
            // result is whatever the service returns for id 0.
            var model = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest() { 
                    EntityIds = new List<long>() { 0 }, EntityType = entityType }, CurrentUser);
            return Ok(model);
        }
        
        [HttpPost]
        [Route("AvailableStatuses")]
        public IActionResult AvailableStatuses([FromBody] ProjectEntityStatusesRequest request)
        {
            return Ok(_projectService.GetStatusTypes(request, CurrentUser));
        }

        [HttpPost]
        [Route("AddStatus")]
        public IActionResult AddStatus([FromBody] ProjectStatusType request)
        {
            // EntityId is nullable, and a missing one yields 400 before anything is saved.
            if (request.EntityId == null)
                return BadRequest();

            // EntityType is overwritten to Project whatever the body said, and the item goes
            // through the same list-based Save as SaveStatus.
            request.EntityType = EntityTypes.Project;
            return Ok(_projectService.Save(new List<ProjectStatusType>() { request }, CurrentUser));
        }

        [HttpPost]
        [Route("SaveStatus")]
        public IActionResult SaveStatus([FromBody] ProjectStatusType[] array)
        {
            return Ok(_projectService.Save(array.ToList(), CurrentUser));
        }

        [HttpDelete]
        [Route("DeleteStatus")]
        public IActionResult DeleteStatus([FromBody] ProjectMassRequest request, long? id = null, long? newId = null)
        {
            // A query id takes precedence and the body is then ignored. Otherwise every body id is
            // deleted with the same NewId: Ids [3,5] with NewId 7 gives DeleteStatus(3,7) then
            // DeleteStatus(5,7). If one call throws, the earlier calls have already run.
            if(id != null) {
                _projectService.DeleteStatus(id.Value, newId, CurrentUser);
                return Ok();
            }

            if (request?.Ids == null)
                return BadRequest();
            
            foreach (var i in request.Ids)
            {
                _projectService.DeleteStatus(i, request.NewId, CurrentUser);
            }

            return Ok();
        }

        [HttpPut]
        [Route("ChangeOrder")]
        public IActionResult ChangeOrder(long id, long order)
        {
	        _projectService.UpdateProjectOrder(id, order, CurrentUser);
	        return Ok();
        }

        [HttpPost]
        [Route("")]
        public IActionResult Save([FromBody] ProjectModel model)
        {
            if (model == null)
                return BadRequest();

            return Ok(_projectService.Save(model, CurrentUser));
        }

        [HttpPost]
        [Route("SaveSprint")]
        public IActionResult SaveSprint([FromBody] SprintModel model)
        {
            // SprintModel is the alias for Contracts.Projects.ProjectSprint, which selects the
            // sprint overload of Save.
            if (model == null)
                return BadRequest();

            return Ok(_projectService.Save(model, CurrentUser));
        }

        [HttpDelete]
        [Route("Sprint")]
        public IActionResult Delete(long id)
        {
            // Sprint deletion lives on the "Sprint" route, separate from the project Delete on ""
            // despite the shared method name.
            _projectService.DeleteSprint(id, CurrentUser);
            return Ok();
        }

        [HttpPut]
        [Route("LinkAttachment")]
        public IActionResult LinkAttachment(long entityId, long fileId, EntityTypes entityType = EntityTypes.ProjectTask, string name = null)
        {
            // Both ids must be positive; zero or negative yields 400.
            if (entityId <= 0 || fileId <= 0)
                return BadRequest();
            
            var user = CurrentUser;

            // OwnerId is taken from the caller rather than from the request.
            var result = _projectService.Save(new ProjectAttachment()
            {
                EntityId = entityId,
                EntityType = entityType,
                FileId = fileId,
                Name = name,
                OwnerId = user.Id
            }, user);
            return Ok(result);
        }

        [HttpGet]
        [Route("Attachment")]
        public IActionResult Attachment(long id, bool download = false)
        {
            // Item1 holds the content and Item2 the metadata supplying Name and MimeType.
            var result = _projectService.GetAttachment(id, CurrentUser);
            var realFileName = result.Item2.Name;
            // Without download the name is null, so no attachment Content-Disposition is sent and
            // browsers may show the file inline.
            if (!download)
                realFileName = null;
                    
            // EnableRangeProcessing lets clients request byte ranges and receive 206 partial
            // responses, which is useful for media seeking.
            var fileResult = new FileStreamResult(new ProxyMemoryStream(result.Item1), result.Item2.MimeType)
            {
                FileDownloadName = realFileName,
                EnableRangeProcessing = true
            };     
            return fileResult;
        }

        [HttpDelete]
        [Route("Attachment")]
        public IActionResult Attachment([FromBody] ProjectMassRequest request, long? id = null)
        {
            // Same id-or-body pattern as DeleteStatus: the query id wins, otherwise each body id
            // is deleted in turn.
            if (id != null)
            {
                _projectService.DeleteAttachment(id.Value, CurrentUser);
            } else
            {
                if (request?.Ids == null)
                    return BadRequest();

                foreach (var i in request.Ids)
                {
                    _projectService.DeleteAttachment(i, CurrentUser);
                }
            }

            return Ok();
        }

        [HttpDelete]
        [Route("")]
        public IActionResult Delete(long? id = null, string key = null)
        {
	        // The id takes precedence over key, a key with no match gives 404 naming the key, and
	        // neither gives 400.
	        if (id != null)
	        {
		        _projectService.DeleteProject(id.Value, CurrentUser);
		        return Ok();
	        }

	        // A key that is empty or whitespace counts as absent.
	        if (!string.IsNullOrWhiteSpace (key)) {
		        var p = _projectService.GetProject (CurrentUser, key);
		        if (p == null)
			        return NotFound ("Project not found " + key);
                _projectService.DeleteProject(p.Id, CurrentUser);
                return Ok();
            }

	        return BadRequest();
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get(long? id = null, string key = null)
        {
            // Same precedence as Delete, but here the GetProject result is passed straight to Ok,
            // so an unmatched key is not turned into 404.
            if (id != null)
                return Ok(_projectService.GetProject(CurrentUser, id.Value));

	        if (!string.IsNullOrWhiteSpace (key)) {
		        return Ok (_projectService.GetProject (CurrentUser, key));
	        }

	        return BadRequest();
        }
    }

    /// <summary>
    /// Body for the bulk delete endpoints: Ids lists the items to remove, and NewId is the
    /// replacement status that DeleteStatus passes along for each of them.
    /// </summary>
    public sealed class ProjectMassRequest 
    {
        public List<long> Ids { get; set; }

        public List<long> ProjectIds { get; set; }

        public long? NewId { get; set; }
    }
}
