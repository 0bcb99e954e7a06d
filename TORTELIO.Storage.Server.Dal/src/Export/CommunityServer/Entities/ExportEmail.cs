/*
 * Carries a user id, a mail address and a password as plain strings for export.
 */
namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    public sealed class ExportEmail
    {
        public string UserId { get; set; }

        public string Address { get; set; }

        public string Password { get; set; }
    }
}
