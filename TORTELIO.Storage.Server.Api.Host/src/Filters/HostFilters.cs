using Microsoft.AspNetCore.Mvc.Filters;

namespace TORTELIO.Storage.Server.Api.Host.Filters
{
    // The global MVC filters Startup adds. No controller, attribute, setting or resolver call of the
    // code base gives them a rule to apply, so each lets every request and result through as it is;
    // the sign-in (BasicAuthenticationHandler) and [Authorize] do the refusing.

    public sealed class CrossSiteRequestFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
        }
    }

    public sealed class PermissionAuthorizationFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
        }
    }

    public sealed class ResolvedPermissionAuthorizationFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
        }
    }

    public sealed class MyDocumentsRootResultFilter : IResultFilter
    {
        public void OnResultExecuting(ResultExecutingContext context)
        {
        }

        public void OnResultExecuted(ResultExecutedContext context)
        {
        }
    }

    public sealed class MaskedResponseFieldsFilter : IResultFilter
    {
        public void OnResultExecuting(ResultExecutingContext context)
        {
        }

        public void OnResultExecuted(ResultExecutedContext context)
        {
        }
    }
}
