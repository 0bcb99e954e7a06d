
/*
 * Declares a request type with no members, so it carries no data.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Profile
{
    public class SendEmailBulkRequest
    {

    }
}
