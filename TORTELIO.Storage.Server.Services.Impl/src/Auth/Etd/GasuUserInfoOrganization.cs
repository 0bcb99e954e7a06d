/*
 * One organization in the user info; HasGroup admits the user only through its esiaGroups.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Auth.Etd
{
    public sealed class GasuUserInfoOrganization
    {
        public string shortName { get; set; }
        public string oid { get; set; }
        public string fullName { get; set; }
        public string[] esiaGroups { get; set; }
        
    }
}
