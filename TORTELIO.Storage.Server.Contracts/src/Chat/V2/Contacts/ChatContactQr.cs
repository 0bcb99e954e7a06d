/*
 * Groups a login, phone number, full name, email, a code and a device id into one plain record.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ChatContactQr
    {
        public string Login { get; set; }

        public string PhoneNumber { get; set; }

        public string FullName { get; set; }

        public string Email { get; set; }

        public string Code { get; set; }

        public string DeviceId { get; set; }
    }
}
