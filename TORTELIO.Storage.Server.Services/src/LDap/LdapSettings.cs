/*
 * Connection settings for a directory server: endpoint, bind user and password, server type and a
 * login postfix, all fixed by the constructor because every setter is private. Nothing is
 * validated, so null or empty values pass through as given.
 */
namespace TORTELIO.Storage.Server.Services.LDap
{
    public class LdapSettings
    {
        public string EndPoint { get; private set; }

        public string User { get; private set; }

        public string Password { get; private set; }

        public LdapType Type { get; private set; }

        public string LoginPostfix { get; private set;}

        public LdapSettings(string endPoint, string user, string password, LdapType type, string loginPostfix)
        {
            EndPoint = endPoint;
            User = user;
            Password = password;
            Type = type;
            LoginPostfix = loginPostfix;
        }
    }
}
