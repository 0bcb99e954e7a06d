/*
 * Turns a flat UserData row into the User contract model. A nested Contact is built only when the
 * row has a contact id. Missing names and logins are filled in from other columns where possible.
 */
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public static class EntityMappingHelper
    {
        /// <summary>
        /// Maps to user.
        /// </summary>
        public static User MapToUser(this UserData userData)
        {
            // A null row maps to a null user rather than throwing, so callers must check the
            // result.
            if (userData == null)
            {
                return null;
            }

            // The int Type column is cast straight to UserType without a range check, so an
            // unknown number is kept as an unnamed enum value. Timestamp becomes DateOfCreate.
            User user = new User
            {
                ContactId = userData.ContactId,
                CustomerId = userData.CustomerId,
                Id = userData.Id,
                Login = userData.Login,
                Name = userData.Name,
                PasswordHash = userData.PasswordHash,
                Type = (UserType)userData.Type,
                Status = userData.Status,
                Email = userData.Email,
                Jid = userData.Jid,
                DateOfCreate = userData.Timestamp,
                Modified = userData.Modified,
                Gender = userData.Gender,
                PhotoId = userData.PhotoId,
                Culture = userData.Culture
            };

            // With no ContactId, user.Contact stays unset and the name fallback below is skipped,
            // so Name may remain empty.
            if (userData.ContactId.HasValue)
            {
                user.Contact = new Contact
                {
                    FirstName = userData.FirstName,
                    Surname = userData.Surname,
                    MiddleName = userData.MiddleName,
                    Id = userData.ContactId.Value,
                    Login = userData.ContactLogin ?? userData.Login,
                    FullName = userData.FullName,
                    Json = userData.Json,
                    Jid = userData.Jid,
                    ImageId = userData.ImageId,
                    BirthDate = userData.BirthDate,
                    ExternalId = userData.ExternalId,
                    Email = userData.Email,
                    PhoneNumber = userData.PhoneNumber,
                    Type = (UserType)userData.ContactType,
                    State = (ContactState)userData.ContactState,
                    Notes = userData.Notes,
                    Address = userData.Address,
                    IsConfirmed = userData.IsConfirmed,
                };

                // The fallback runs only after Contact has been filled in, because it reads the
                // name from the Contact's own GetFullName.
                if (string.IsNullOrEmpty(user.Name))
                {
                    user.Name = user.Contact.GetFullName();
                }
            }

            return user;
        }
    }
}
