/*
 * Login action codes. AuthUser, LogIn and Login are aliases of Auth = 1.
 */
namespace TORTELIO.Storage.Server.Dal.Auth
{
    public enum AuthActionType
    {
        None = 0,
        Auth = 1,
        NotAuth = 2,
        Logout = 3,

        AuthUser = Auth,
        LogIn = Auth,
        Login = Auth
    }
}
