/*
 * Readable and settable id, hidden-profile flag, int State, UserType and AccessTypes values, plus
 * three parameterless void Hide methods.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public interface IHideContact
    {
        long Id {get;set;}
        bool HiddenProfile {get;set;}
        int State { get; set; }
        UserType Type { get; set; }
        AccessTypes AccessType { get; set; }

        void Hide();

        void HideFriendsOf();

        void HideCompany();
    }
}
