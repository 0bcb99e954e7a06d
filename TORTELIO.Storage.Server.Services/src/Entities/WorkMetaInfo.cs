/*
 * Holds job details as four strings plus nullable hire and fire dates, which stay null when a date
 * is not set.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;


namespace TORTELIO.Storage.Server.Services.Entities
{
    public sealed class WorkMetaInfo
    {
        public string Company { get; set; }
        public string Department { get; set; }
        public string Role { get; set; }
        public string Position { get; set; }
        public System.DateTime? FireDate { get; set; }
        public System.DateTime? HireDate { get; set; }
    }
}
