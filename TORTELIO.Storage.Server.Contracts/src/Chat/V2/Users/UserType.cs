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

        /// <summary>
        /// Bots, groups, rooms, document-only and guest users have their own numbers; the other
        /// names stand for the kinds above.
        /// </summary>
        BotUser = 5,
        Group = 6,
        Room = 7,
        DocumentUser = 8,
        BackStorageGuestUser = 9,
        Default = User,
        AuthorizedUser = User,
        RealUser = User,
        Person = User,
        Civilian = User,
        Local = User,
        NotRegistered = Contact,
        ProtectedUser = Protected,
        Test = TestUser,
        Ldap = LDAP
    }
}
