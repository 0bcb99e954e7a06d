namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary>
    /// ДЖИД: Тип пользователя
    /// </summary>
    public enum UserType
    {
        /// <summary>
        /// The values are not contiguous: 4, 10 to 11 and 20 to 22 are separate ranges, so a new
        /// type must avoid taken numbers.
        /// </summary>
        Contact = 0,
        User = 1,
        PrivateUser = 2,
        Protected = 4,
        ImportFromUser = 10,
        TestUser = 11,
        LDAP = 20,
        SSO = 21,
        MPP = 22,
    }
}
