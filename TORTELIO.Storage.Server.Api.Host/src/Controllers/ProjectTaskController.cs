/*
 * Serves authenticated task endpoints under api/v1/ProjectTask: task queries and counters, status
 * and order changes, task types, activities, attribute values and task create, read and delete.
 * Each action forwards to IProjectService together with CurrentUser. Where a request object
 * carries a User property, it is overwritten with the caller before the call, so the client cannot
 * choose the user the query runs as. Author fields are also set on the server: on every activity,
 * and on a task only when it is being created.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Dal.Projects;
using TORTELIO.Storage.Server.Services.Impl.Projects;
using TORTELIO.Storage.Server.Services.Impl.Projects.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ProjectTaskController : BaseController2
    {
        private readonly IProjectService _projectService;

        public ProjectTaskController(IProjectService projectService)
        {
            _projectService = projectService;
        }

        [HttpPost]
        [Route("Items")]
        public IActionResult Items([FromBody] GetProjectTaskRequest request)
        {
            // Replaces whatever User arrived in the body with the authenticated caller; Count does
            // the same before counting.
            request.User = CurrentUser;
            return Ok(_projectService.Get(request));
        }

        [HttpPost]
        [Route("Count")]
        public IActionResult Count([FromBody] GetProjectTaskRequest request)
        {
            request.User = CurrentUser;
            return Ok(_projectService.GetCounters(request));
        }

        [HttpPut]
        [Route("Status")]
        public IActionResult Status(long id, long? status)
        {
            // status is nullable, so the query may omit it and null is passed to the service.
            _projectService.UpdateTaskStatus(id, status, CurrentUser);
            return Ok();
        }

        [HttpPut]
        [Route("ChangeOrder")]
        public IActionResult ChangeOrder(long id, long order)
        {
            _projectService.UpdateOrder(id, order, CurrentUser);
            return Ok();
        }

        [HttpGet]
        [Route("Types")]
        public IActionResult Types(long projectId)
        {
            return Ok(_projectService.GetTypes(projectId, CurrentUser));
        }

        [HttpPost]
        [Route("Types")]
        public IActionResult Types([FromBody] ProjectMassRequest request)
        {
            var result = new List<object>();
            // Makes one GetTypes call per project id and returns objects with id and items. For
            // ProjectIds [3, 7] the response is a two-element array in that same order.
            foreach (var projectId in request.ProjectIds)
            {
                var types = _projectService.GetTypes(projectId, CurrentUser);
                result.Add(new { id = projectId, items = types });
            }

            return Ok(result);
        }

        [HttpPost]
        [Route("Type")]
        public IActionResult SaveType([FromBody] TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskType request)
        {
            return Ok(_projectService.Save(request, CurrentUser));
        }

        [HttpPost]
        [Route("SaveType")]
        public IActionResult SaveType([FromBody] TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskType[] array)
        {
            // Each type is saved separately; the service results are discarded and the response
            // echoes the posted array.
            foreach (var i in array)
            {
                var response = _projectService.Save(i, CurrentUser);
            }

            return Ok(array);
        }


        [HttpDelete]
        [Route("Type")]
        public IActionResult SaveDelete([FromBody] ProjectMassRequest request, long? id = null)
        {
            // A query id is wrapped in a single-item list and takes precedence over the body.
            if (id != null)
            {
                _projectService.DeleteTypes(new List<long>() {id.Value}, CurrentUser);
                return Ok();
            }

            if (request?.Ids == null)
                return BadRequest();

            _projectService.DeleteTypes(request.Ids, CurrentUser);
            return Ok();
        }

        [HttpPost]
        [Route("")]
        public IActionResult Save([FromBody] ProjectTaskModel model)
        {
            if (model == null)
                return BadRequest("Empty request");

            var user = CurrentUser;
            // An Id of 0 marks a new task, so only then is the caller recorded as author; updates
            // keep the AuthorId sent by the client.
            if (model.Id == 0)
            {
                model.AuthorId = user.Id;
            }

            return Ok(_projectService.Save(model, user));
        }

        [HttpPost]
        [Route("Activity")]
        public IActionResult Save([FromBody] TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskActivity model)
        {
            var user = CurrentUser;
            // The author of an activity is always the caller, whatever the body held.
            model.AuthorId = user.Id;
            return Ok(_projectService.Save(model, user));
        }

        [HttpDelete]
        [Route("Activity")]
        public IActionResult Save([FromBody] ProjectMassRequest model)
        {
            var user = CurrentUser;
            // All ids in the body are removed in one service call.
            _projectService.DeleteActivity(model.Ids, user);
            return Ok();
        }

        [HttpPost]
        [Route("Activities")]
        public IActionResult Activities([FromBody] ProjectTaskActivityRequest request)
        {
            // As with Items, the query runs as the authenticated caller.
            request.User = CurrentUser;
            return Ok(_projectService.Get(request));
        }

        [HttpPost]
        [Route("Attribute")]
        public IActionResult Save([FromBody] TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskAttributeValue model)
        {
            var user = CurrentUser;
            return Ok(_projectService.SaveAttributeValue(model, user));
        }

        [HttpDelete]
        [Route("Attribute")]
        public IActionResult Save(long id, long attributeId)
        {
            var user = CurrentUser;
            // Removes the attribute given by attributeId from the task given by id.
            _projectService.DeleteAttributeFromTask(id, attributeId, user);
            return Ok();
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get(long? id = null, string key = null)
        {
            if(id != null)
                return Ok(_projectService.GetTask(id.Value, CurrentUser));

            // Id wins over key. A whitespace-only key is still passed to the service here, because
            // this check uses IsNullOrEmpty, unlike the project controller.
            if(!string.IsNullOrEmpty(key))
                return Ok(_projectService.GetTask(key, CurrentUser));

            return BadRequest("Empty id or key");
        }

        [HttpDelete]
        [Route("")]
        public IActionResult Delete(long id)
        {
            _projectService.DeleteTask(id, CurrentUser);
            return Ok();
        }
    }
}
