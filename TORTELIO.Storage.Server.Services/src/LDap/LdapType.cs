namespace TORTELIO.Storage.Server.Services.LDap
{
    /// <summary>
    /// Kind of directory server; read by name from the "type" setting.
    /// </summary>
    public enum LdapType
    {
        Ad,
        LDap
    }
}
