namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication
{
    /// <summary>
    /// Which user field UserDataExists looks up.
    /// </summary>
    public enum ExistField
    {
        Login,
        Email,
        Phone,
        LoginAndEmail
    }
}
