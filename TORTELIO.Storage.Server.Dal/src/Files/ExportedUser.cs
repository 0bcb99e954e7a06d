/*
 * Maps a string source user id to a long target id within a tenant.
 */
namespace TORTELIO.Storage.Server.Dal.Files
{
    public sealed class ExportedUser
    {
        public string FromId { get; set; }

        public long ToId { get; set; }

        public int TenantId { get; set; }
    }

}
