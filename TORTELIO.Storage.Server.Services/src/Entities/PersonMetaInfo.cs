/*
 * Describes a person with an id, full and split names, optional sex, age and birth parts, login,
 * email, current work, and lists of contact entries and images. It has no behaviour.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Entities
{
    public sealed class PersonMetaInfo
    {
        public long Id { get; set; }
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Gender? Sex { get; set; }
        /// <summary>
        /// Age is its own nullable field beside the birth parts; nothing here derives one from the
        /// other, so the two can disagree.
        /// </summary>
        public int? Age { get; set; }
        public int? BirthDay { get; set; }
        public int? BirthMounth { get; set; }
        public int? BirthYear { get; set; }
        public string Login { get; set; }
        public string Email { get; set; }
        public WorkMetaInfo CurrentWork { get; set; }
        public List<ContactMetaInfo> Contacts { get; set; }
        public List<ImageMetaInfo> Images { get; set; }
    }
}
