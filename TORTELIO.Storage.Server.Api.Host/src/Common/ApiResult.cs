/*
 * Plain envelope that holds the status as both the enum and its integer cast, next to the result
 * object unchanged. The parameterless and status-only constructors leave Result null.
 */
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
    public sealed class ApiResult
    {
        public ApiStatusCode Status { get; set; }
        public int StatusCode { get; set; }

        public object Result { get;set; }

        public ApiResult() : this (ApiStatusCode.Ok)
        {
        }

        public ApiResult(ApiStatusCode status)
            : this(null, status)
        {
        }

        public ApiResult(object result, ApiStatusCode status = ApiStatusCode.Ok)
        {
            Status = status;
            StatusCode = (int) status;
            Result = result;
        }
    }
}
