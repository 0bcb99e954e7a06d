namespace TORTELIO.Storage.Server.Dal.Auth.Entities
{
    /// <summary>
    /// Kind of a sign-in configuration; stored as its number.
    /// </summary>
    public enum AuthConfigurationType
    {
        Saml2 = 1,
    }
}
