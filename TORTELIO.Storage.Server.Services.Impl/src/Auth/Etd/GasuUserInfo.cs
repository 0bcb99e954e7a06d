/*
 * Receives the user-info JSON that Auth and GetUserInfo deserialize. HasGroup admits the user
 * through esiaOrganizations; Map takes names, email, inn and snils from here, and id becomes the
 * external id that finds or registers the user.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Auth.Etd
{
    public sealed class GasuUserInfo
    {
        public string email { get; set; }
        public string firstName { get; set; }
        public string gender { get; set; }
        public string id { get; set; }
        public string inn { get; set; }
        public string lastName { get; set; }
        public string middleName { get; set; }
        public string organization { get; set; }
        public string personType { get; set; }
        public string snils { get; set; }
        public string state { get; set; }
        public string trusted { get; set; }
        public GasuUserInfoRoles[] esiaRoles { get; set; }
        public GasuUserInfoOrganization[] esiaOrganizations { get; set; }
        
    }
}
