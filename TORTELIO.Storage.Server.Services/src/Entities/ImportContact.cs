/*
 * Describes one contact to import: name, optional sex, email, work details, lists of contact
 * entries and images, plus an external id and login.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Entities
{
    public sealed class ImportContact
    {
        public string Name { get; set; }

        public Gender? Sex { get; set; }

        /// <summary>
        /// The birth date is split into three nullable parts, so a partial date, such as day and
        /// month without a year, can be kept.
        /// </summary>
        public int? BirthDay { get; set; }

        public int? BirthMounth { get; set; }

        public int? BirthYear { get; set; }

        public string Email { get; set; }

        public WorkMetaInfo Work { get; set; }

        public List<ContactMetaInfo> Contacts { get; set; }

        public List<ImageMetaInfo> Images { get; set; }

        public string ExternalId { get; set; }

        public string Login { get; set; }
    }
}
