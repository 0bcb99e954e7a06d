using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Extensions
{
    public static class DocumentAccessExtensions
    {
        /// <summary>
        /// Throws when the document was not handed out (missing or not visible to the user) or
        /// carries no access.
        /// </summary>
        public static void ThrowAccessRights(this DocumentDataModel document)
        {
            if (document == null || document.AccessType == AccessType.None)
                throw new ApiException(ApiStatusCode.AccessDenied, "Access denied to the document");
        }
    }

    public static class JsonConvertHelper
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
