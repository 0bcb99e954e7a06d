/*
 * Represents a chat contact with id, name, position and user type, and an avatar given either as a
 * URL or as inline Base64 text.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ChatContact
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Position { get; set; }

        public UserType Type { get; set; }

        public string ImageUrl { get; set; }

        public string ImageBase64 { get; set; }
    }
}
