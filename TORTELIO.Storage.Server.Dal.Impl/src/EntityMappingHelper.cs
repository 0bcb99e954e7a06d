/*
 * Converts a flat UserData record into a User model, and attaches a Contact built from the same
 * record when it carries a contact id. A null record gives a null User. Integer type and state
 * codes are cast to their enums without validation. When the user's Name is empty, it falls back
 * to the contact's full name.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Dal.Impl.Auth;
using TORTELIO.Storage.Server.Dal.Impl.Events;

namespace TORTELIO.Storage.Server.Dal.Impl
{
    public static class EntityMappingHelper
    {
        public static User MapToUser (this UserData userData)
        {
            // Lets callers pass a missing record straight through as a null User instead of
            // failing on member access.
            if (userData == null)
                return null;

            var user = new User
            {
                ContactId = userData.ContactId,
                CustomerId = userData.CustomerId,
                Id = userData.Id,
                Login = userData.Login,
                Name = userData.Name,
                PasswordHash = userData.PasswordHash,
                Type = (Contracts.Chat.V2.Users.UserType) userData.Type,
                Status = userData.Status,
                Email = userData.Email,
                Jid = userData.Jid,
                DateOfCreate = userData.Timestamp,
                Gender = userData.Gender
            };

            // Only a record with a contact id gets a Contact; otherwise User.Contact stays unset
            // and every contact column in the record is ignored.
            if (userData.ContactId.HasValue)
            {
                // Login, Jid and Email come from the same columns as on the user, so the user and
                // its contact always agree on them after mapping.
                user.Contact = new Contact
                {
                    FirstName = userData.FirstName,
                    Surname = userData.Surname,
                    MiddleName = userData.MiddleName,
                    Id = (long) userData.ContactId,
                    Login = userData.Login,
                    FullName = userData.FullName,
                    Json = userData.Json,
                    Jid = userData.Jid,
                    ImageId = userData.ImageId,
                    BirthDate = userData.BirthDate,
                    ExternalId = userData.ExternalId,
                    Email = userData.Email,
                    PhoneNumber = userData.PhoneNumber,
                    Type = (Contracts.Chat.V2.Users.UserType) userData.ContactType,
                    State = (ContactState) userData.ContactState,
                    Notes = userData.Notes,
                    Address = userData.Address,
                    IsConfirmed = userData.IsConfirmed,
                };

                // Must run after the Contact is built because GetFullName reads it. A null or
                // empty Name is replaced, while a user without a contact keeps whatever Name it
                // had.
                if (string.IsNullOrEmpty (user.Name))
                    user.Name = user.Contact.GetFullName ();
            }

            return user;
        }
    }
}
