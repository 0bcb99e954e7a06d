/*
 * Compact contact view for lists, with ShortContactRecommended adding recommendation and detail
 * fields on top. Its IHideContact methods mask much less than ContactData's, and Email and Address
 * are never cleared. They also never touch the subclass's PhoneNumbers, Department or BirthDate,
 * because they only set fields declared on ShortContact.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ShortContactRecommended : ShortContact
    {
        public int RecommendationType { get; set; }
        public string PhoneNumbers { get; set; }
        public string Department { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Email { get; set; }
    }

    public class ShortContact : IHideContact
    {
        public long Id { get; set; }

        /// <summary>
        /// Clears Position and Company, sets Surname and MiddleName to empty strings rather than
        /// null, and marks the profile hidden. Name and FirstName stay, so a display name remains.
        /// </summary>
        public void Hide()
        {
            Position = null;
            Company = null;
            HiddenProfile = true;
            Surname = string.Empty;
            MiddleName = string.Empty;
        }

        /// <summary>
        /// HideFriendsOf and HideCompany below act the same way here: both clear only Position and
        /// set HiddenProfile.
        /// </summary>
        public void HideFriendsOf()
        {
            Position = null;
            HiddenProfile = true;
        }

        public void HideCompany()
        {
            Position = null;
            HiddenProfile = true;
        }

        public string Email { get; set; }
        public string Name { get; set; }
        public UserType Type { get; set; }
        public string ImageBase64 { get; set; }

        public bool HasAvatar { get; set; }

        public string Jid { get; set; }
        public long? UserId { get; set; }
        public string Address { get; set; }
        public string Position { get; set; }
        public string Company { get; set; }
        public string Surname { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        /// <summary>
        /// Derived, not stored: true whenever ImageBase64 holds any text, and independent of
        /// HasAvatar.
        /// </summary>
        public bool HasImage => !string.IsNullOrEmpty(ImageBase64);
        public bool IsRecommend { get; set; }
        public int State { get; set; }
        public AccessTypes AccessType { get; set; }
        public DateTime? StateDate { get; set; }
        public DateTime? HoldTo { get; set; }

        /// <summary>
        /// Returns Name, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        public bool HiddenProfile { get; set; }
    }
}
