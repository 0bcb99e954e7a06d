/*
 * Holds a contact card's phone number, full name, position, company, email and free-text about
 * field, all as plain strings.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ChatContactEntity
    {
        public string PhoneNumber { get; set; }

        public string FullName { get; set; }

        public string Position { get; set; }

        public string Company { get; set; }

        public string Email { get; set; }

        public string About { get; set; }
    }
}
