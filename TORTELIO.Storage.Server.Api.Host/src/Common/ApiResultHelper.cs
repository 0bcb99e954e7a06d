/*
 * Turns any value, null included, into an HTTP 200 response whose body is an ApiResult with Ok
 * status.
 */
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
    public static class ApiResultHelper
    {
        public static IActionResult Ok<T>(this T obj)
        {
            return new OkObjectResult(new ApiResult(obj));
        }
    }

}
