namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// Типы авторизации
    /// </summary>
    public enum CustomerAuthType
    {
        /// <summary>
        /// Авторизация по умолчанию
        /// </summary>
        Default = 1,
        /// <summary>
        /// Авторизация через SSO
        /// </summary>
        Sso = 2,
        /// <summary>
        /// Ldap
        /// </summary>
        Ldap = 4,
        /// <summary>
        /// Auth 2.0
        /// </summary>
        OAuth2 = 8,

        Database = Default,
        LDAP = Ldap
    }
}
