/*
 * Flattens a stored User and its contact record into a response shape for chat clients.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ChatUserResponse
    {
        public ChatUserResponse() { }

        /// <summary>
        /// Copies fields from elem. The name parts and the phone come from elem.Contact, so a null
        /// contact leaves them null. About and BirthDate are never set here.
        /// </summary>
        public ChatUserResponse(User elem, IEnumerable<NotApproved> notApproved)
        {
            // A null elem gives an object with only defaults (Id 0, strings null, NotApproved
            // null), even when notApproved was passed.
            if (elem == null)
                return;

            Id = elem.Id;
            Jid = elem.Jid;
            Login = elem.Login;
            Name = elem.Name;
            FirstName = elem.Contact?.FirstName;
            Surname = elem.Contact?.Surname;
            MiddleName = elem.Contact?.MiddleName;
            Email = elem.Email;
            PhoneNumbers = elem.Contact?.PhoneNumber;
            // The user type enum is stored as its integer value.
            Type = (int) elem.Type;
            UserState = elem.Status;
            // A missing contact id becomes 0: ContactId null gives ChatContactId 0.
            ChatContactId = elem.ContactId.GetValueOrDefault();
            NotApproved = notApproved;
        }


        /// ХЕШ
        public long Id { get; set; }

        /// ЛОГИН в ДОП ПОЛЕ
        public string Jid { get; set; }

        /// Rex ID
        public string Login { get; set; }

        /// Имя и фамилия
        public string Name { get; set; }

        /// Табельный номер
        public string Email { get; set; }
        
        /// Телефон
        public string PhoneNumbers { get; set; }

        /// Статус влияет на UI
        public int Type { get; set; }

        /// Фамилия
        public string Surname { get; set; }

        /// Имя
        public string FirstName { get; set; }

        /// Отчество
        public string MiddleName { get; set; }

        public UserStatus UserState { get; set; }

        public string About { get; set; }

        public DateTime? BirthDate { get; set; }

        public long ChatContactId { get; set; }
        public IEnumerable<NotApproved> NotApproved { get; set; }
    }
}
