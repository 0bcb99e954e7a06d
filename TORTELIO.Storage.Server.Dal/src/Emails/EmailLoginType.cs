/*
 * Email login mechanisms. Anonymous, Ntlm and OAuth2 are aliases of ANONYMOUS = 2, NTLM = 3 and
 * XOAUTH2 = 4.
 */
namespace TORTELIO.Storage.Server.Dal.Emails
{
    public enum EmailLoginType
    {
        Plain = 0,
        Login,
        ANONYMOUS,
        NTLM,
        XOAUTH2,

        Anonymous = ANONYMOUS,
        Ntlm = NTLM,
        OAuth2 = XOAUTH2
    }
}
