namespace TORTELIO.Storage.Server.Services.LDap
{
    /// <summary>
    /// Picks the directory provider for a login or a server.
    /// </summary>
    public interface ILdapProviderResolver
    {
    }
}
