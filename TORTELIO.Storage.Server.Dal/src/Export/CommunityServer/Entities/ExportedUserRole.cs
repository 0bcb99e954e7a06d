/*
 * Links a user id to a group id within a tenant, with a removed flag.
 */
namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    public sealed class ExportedUserRole
    {
        public int Tenant { get; set; }

        public string UserId { get; set; }

        public string GroupId { get; set; }

        public bool Removed { get; set; }
    }
}
