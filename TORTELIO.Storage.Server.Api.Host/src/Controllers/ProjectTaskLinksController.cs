/*
 * Serves authenticated endpoints under api/v1/ProjectTaskLinks for saving, reading and deleting
 * links between project tasks. Each action forwards to IProjectService with the caller from
 * CurrentUser. The single and bulk saves share one service call, and so do the single-task and
 * multi-task reads.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Services.Impl.Projects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ProjectTaskLinksController : BaseController2
    {
        private readonly IProjectService _projectService;

        public ProjectTaskLinksController(IProjectService projectService)
        {
            _projectService = projectService;
        }

        [HttpPost]
        [Route("")]
        public IActionResult SaveType([FromBody] TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskLink request)
        {
            return Ok(_projectService.SaveLink(request, CurrentUser));
        }

        [HttpPost]
        [Route("Bulk")]
        public IActionResult SaveBulk([FromBody] TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskLink[] requests)
        {
            // Links are saved one at a time, and the response returns the posted array, not what
            // SaveLink produced.
            foreach (var i in requests)
            {
                var response = _projectService.SaveLink(i, CurrentUser);
            }

            return Ok(requests);
        }

        [HttpPost]
        [Route("GetLinks")]
        public IActionResult Get([FromBody] ProjectMassRequest request)
        {
            // Reads the task ids from the shared ProjectMassRequest Ids list.
            return Ok(_projectService.GetLinks(request.Ids, CurrentUser));
        }

        [HttpGet]
        [Route("GetLinks")]
        public IActionResult Get(long taskId)
        {
            // The GET form wraps one taskId in a list so that both forms use the same lookup.
            return Ok(_projectService.GetLinks(new List<long>() {taskId}, CurrentUser));
        }

        [HttpDelete]
        [Route("")]
        public IActionResult Delete(long id)
        {
            _projectService.DeleteLinks(id, CurrentUser);
            return Ok();
        }
    }
}
