/*
 * Lets an authenticated caller list, save and remove a project's attribute links, passing each
 * call together with CurrentUser to the project service. Save and Delete refuse a negative project
 * id with 400 before the service is reached.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Services.Impl.Projects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ProjectAttributesController : BaseController2
    {
        private readonly IProjectService _projectService;

        public ProjectAttributesController(IProjectService projectService)
        {
            _projectService = projectService;
        }

        [HttpGet]
        [Route("")]
        public IActionResult GetLinks(long projectId)
        {
            List<ProjectAttributeLink> result = _projectService.GetAttLinks(projectId, CurrentUser);
            return Ok(result);
        }

        [HttpPost]
        [Route("")]
        public IActionResult Save([FromBody] ProjectAttributeLink request)
        {
            // For a null request the lifted comparison is false, so the null reaches the service;
            // only a negative ProjectId is rejected here.
            if (request?.ProjectId < 0)
            {
                return BadRequest();
            }
            ProjectAttributeLink result = _projectService.Save(request, CurrentUser);
            return Ok(result);
        }

        [HttpDelete]
        [Route("")]
        public IActionResult Delete(long projectId, long attributeId)
        {
            // Only the project id is range-checked; attributeId goes to the service as sent.
            if (projectId < 0)
            {
                return BadRequest();
            }
            _projectService.DeleteAttribute(projectId, attributeId, CurrentUser);
            return Ok();
        }
    }
}
