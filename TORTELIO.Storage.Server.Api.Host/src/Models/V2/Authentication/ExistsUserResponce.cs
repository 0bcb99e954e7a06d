/*
 * Answers with a single flag for whether the user exists.
 */
using TORTELIO.Storage.Server.Services.Common;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication
{
    public class ExistsUserResponce
    {
        public bool ExistsUser { get; set; }
    }
}	
