/*
 * Profile data shapes. UpdateProfileRequest is the editable profile a client submits.
 * ContactAdditional groups extended contact details built from UserInterest, UserCity and
 * SocialNetworkAccount. Both hold interest ids as a long array, and ContactAdditional also carries
 * a list of full interest objects. Nullable ids let a request leave values unset as null rather
 * than zero.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// An interest with an id, a display name and a hash string.
    /// </summary>
    public sealed class UserInterest
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
    }
    /// <summary>
    /// City reference with an id and a name, used by ContactAdditional.City.
    /// </summary>
    public sealed class UserCity
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
    /// <summary>
    /// Extended contact details. Group and Department are both GroupEntity, so a department is
    /// represented as a group.
    /// </summary>
    public sealed class ContactAdditional
    {
        public List<UserInterest> UserInterests { get; set; }
        public long? GroupId { get; set; }
        public TORTELIO.Storage.Server.Contracts.Entities.GroupEntity Group { get; set; }
        public TORTELIO.Storage.Server.Contracts.Entities.GroupEntity Department { get; set; }

        public Gender Gender { get; set; }
        public UserCity City { get; set; }
        public string Country { get; set; }
        public long? FullAddress { get; set; }
        public long? OfficeAddress { get; set; }
        /// <summary>
        /// Raw interest ids, kept alongside UserInterests, which holds the full interest objects.
        /// </summary>
        public long[] InterestIds { get; set; }
        public string Position { get; set; }
        public string Company { get; set; }
        public string Profile { get; set; }
        public string PostIndex { get; set; }
        public string AdditionalPhoneNumber { get; set; }
        public long? SupervisorId { get; set; }

        /// <summary>
        /// Дополнительный адрес электронной почты
        /// </summary>
        public string AdditionalEmail { get; set; }

        /// <summary>
        /// Ссылки удобных переходов в соц.сетях
        /// </summary>
        public List<SocialNetworkAccount> SocialNetworkAccounts { get; set; }

        /// <summary>
        /// Номер команды сотрудника
        /// </summary>
        public string TeamNumber { get; set; }
    }
    /// <summary>
    /// One entry in ContactAdditional.SocialNetworkAccounts.
    /// </summary>
    public sealed class SocialNetworkAccount
    {
        /// <summary>
        /// Тип: ok, vk, fb, skype, etc.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Полный URL аккаунта или логин пользователя
        /// </summary>
        public string Name { get; set; }
    }
    /// <summary>
    /// Profile fields a client submits for update. The name appears both as Name and as the
    /// separate Surname, FirstName and MiddleName parts.
    /// </summary>
    public class UpdateProfileRequest
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string Position { get; set; }
        public string Email { get; set; }
        public DateTime? BirthDate { get; set; }
        /// <summary>
        /// OldPassword and NewPassword travel in the same request as the other profile edits.
        /// </summary>
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string About { get; set; }
        // new
        public string Surname { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        /// <summary>
        /// Nullable so a request can leave the customer unset, unlike AddUserRequest, where
        /// CustomerId is a plain int that defaults to 0.
        /// </summary>
        public int? CustomerId { get; set; }
        public long? CityId { get; set; }
        public long[] InterestIds { get; set; }
        /// <summary>
        /// Roles are given as a list of numeric ids.
        /// </summary>
        public List<long> Roles { get; set; }
        public string ExternalId { get; set; }
        public string Profile { get; set; }
        public string PhoneNumber { get; set; }
        public string AdditionalPhoneNumber { get; set; }
        public Gender Gender { get; set; }
        /// <summary>
        /// Obsolete. Address below is a separate text field.
        /// </summary>
        [Obsolete("Не актуально")]
        public long? FullAddress { get; set; }
        public string PostIndex { get; set; }
        public string Country { get; set; }
        public string Login { get; set; }
        /// <summary>
        /// Uses the Models UserStatus enum, the same type ChatUserResponse exposes as UserState.
        /// </summary>
        public UserStatus Status { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// Дополнительный адрес электронной почты
        /// </summary>
        public string AdditionalEmail { get; set; }
    }
}
