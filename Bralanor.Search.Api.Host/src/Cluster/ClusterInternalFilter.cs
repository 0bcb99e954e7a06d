/*
 * Restricts peer-only controllers: a marked action runs only when clustering is enabled and
 * ClusterSecurity authorizes the request.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Bralanor.Search.Api.Host.Cluster
{
    /// <summary>Closes a controller for any request that is not a peer one.</summary>
    public sealed class ClusterInternalAttribute : TypeFilterAttribute
    {
        /// <summary>
        /// TypeFilterAttribute builds the filter through dependency injection, so the settings and
        /// security come from the service container.
        /// </summary>
        public ClusterInternalAttribute()
            : base(typeof(ClusterInternalFilter))
        {
        }
    }

    public sealed class ClusterInternalFilter : IActionFilter
    {
        private readonly ClusterSettings _settings;
        private readonly ClusterSecurity _security;

        public ClusterInternalFilter(ClusterSettings settings, ClusterSecurity security)
        {
            _settings = settings;
            _security = security;
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            // With clustering disabled, peer endpoints answer 404 as if they did not exist.
            // Setting Result stops the action from running.
            if (!_settings.Enabled)
            {
                context.Result = new NotFoundResult();
                return;
            }

            if (!_security.IsAuthorized(context.HttpContext.Request))
            {
                context.Result = new UnauthorizedResult();
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
