/*
 * Carries an access token together with the contact list entities to update.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class UpdateContactListMessage
    {
        public Models.AccessToken TokenInfo { get; set; }
        public List<ChatContactEntity> ContactList { get; set; }
    }
}
