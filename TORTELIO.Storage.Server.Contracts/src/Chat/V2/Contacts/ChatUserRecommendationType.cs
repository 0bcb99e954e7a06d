/*
 * Values run from 0 to 8 with Default at 0; Contacts aliases ContactList, so both names compare
 * equal and cast to 3.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Тип рекомендаций
    /// </summary>
    public enum ChatUserRecommendationType
    {
        Default = 0,
        Location = 1,
        FriendsOf = 2,
        ContactList = 3,
        Department = 4,
        Company = 5,
        System = 6,

        OtherCompany = 7,
        Relation = 8,
        Contacts = ContactList
    }
}
