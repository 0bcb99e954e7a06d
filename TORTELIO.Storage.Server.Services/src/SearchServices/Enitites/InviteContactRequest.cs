/*
 * Pairs the short contact being invited with the short contact of the owner.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Services.SearchServices.Enitites
{
    public class InviteContactRequest
    {
        public ShortContact InviteContact { get; set; }

        public ShortContact OwnerContact { get; set; }
    }
}
