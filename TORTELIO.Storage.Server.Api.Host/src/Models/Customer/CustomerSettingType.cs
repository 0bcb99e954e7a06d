namespace TORTELIO.Storage.Server.Api.Host.Models.Customer
{
    /// <summary>
    /// Which customer setting SetSettings stores.
    /// </summary>
    public enum CustomerSettingType
    {
        UserIpType,
        AdminIpType,
        PassEnterCountType,
        SessionDurationType,
        LdapType,
        Smtp,
        PasswordSecurity
    }
}
