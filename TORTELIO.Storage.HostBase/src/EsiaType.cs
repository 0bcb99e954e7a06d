namespace TORTELIO.Storage.HostBase
{
    /// <summary>
    /// Sign-in method of the hosts (setting "esiaType", lower-case names); Unknown when the setting
    /// is missing or names none of them.
    /// </summary>
    public enum EsiaType
    {
        Unknown = -1,
        esia = 0,
        saml2 = 1,
        etd = 2,
        gasu = 3,
        kerberos = 4,
        gos = 5
    }
}
