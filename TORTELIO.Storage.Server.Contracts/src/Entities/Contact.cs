using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
	/// <summary>
	/// Contact record. It may be linked to a system user through UserId, and it may carry several
	/// phone numbers and emails.
	/// </summary>
	public sealed class Contact
	{
        /// <summary>
        /// Идентификатор контакта в БД
        /// </summary>
		public long Id { get; set; }

        /// <summary>
        /// Состояние контакта
        /// </summary>
		public ContactState State { get; set; }

        /// <summary>
        /// Если указан - то контакт привязан к пользователю системы
        /// </summary>
		public long? UserId { get; set; }

        /// <summary>
        /// Тип пользователя - системный, корпоративный
        /// </summary>
        public UserType Type { get; set; }

        /// <summary>
        /// При импортировании были сгруппированы пользователи. 
        /// Оригинальнй тип сохраняется. При редактирование уйдет корректный тип
        /// </summary>
        public UserType OriginalType { get; set; }

        /// <summary>
        /// ФИО контакта
        /// </summary>
		public string FullName { get; set; }

        /// <summary>
        /// Фамилия контакта
        /// </summary>
		public string Surname { get; set; }

        /// <summary>
        /// Имя контакта
        /// </summary>
		public string FirstName { get; set; }

        /// <summary>
        /// Отчество контакта
        /// </summary>
		public string MiddleName { get; set; }

        /// <summary>
        /// Адрес контакта
        /// </summary>
		public string Address { get; set; }

        /// <summary>
        /// Номер телефона контакта, если несколько -через ;
        /// </summary>
		public string PhoneNumber { get; set; }

        /// <summary>
        /// Номера телефона
        /// </summary>
        public List<ContactPhoneEntity> PhoneNumbers { get; set; }

        /// <summary>
        /// E-mail контакта, несколько ;
        /// </summary>
		public string Email { get; set; }

        /// <summary>
        /// E-mail контакта, если несколько
        /// </summary>
        public List<string> Emails { get; set; }

        /// <summary>
        /// Подтвержденный E-mail
        /// </summary>
        public bool IsConfirmed { get; set; }

        /// <summary>
        /// Дата рождения
        /// </summary>
		public DateTime? BirthDate { get; set; }

        /// <summary>
        /// Ссылка на Аватар
        /// </summary>
		public long? ImageId { get; set; }

        /// <summary>
        /// Примечание
        /// </summary>
		public string Notes { get; set; }

        /// <summary>
        /// Аккаунт для доступа
        /// </summary>
		public string Login { get; set; }

        /// <summary>
        /// JID пользователя
        /// </summary>
		public string Jid { get; set; }

        /// <summary>
        /// Json Строка доп. данных, например Jira
        /// </summary>
		public string Json { get; set; }
        /// <summary>
        /// Comment, Department and Company are free text fields with no checks applied in this
        /// class.
        /// </summary>
        public string Comment { get; set; }
        public string Department { get; set; }
        public string Company { get; set; }

        /// <summary>
        /// Логин\Город пользователя из 1С иерархии
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// Внешний, например из 1С, идентификатор
        /// </summary>
		public string ExternalId { get; set; }

        /// <summary>
        /// При импорте можно получить вместо индификатора ImageId пришедшую строку в Base64
        /// </summary>
        public string ImageBase64 { get; set; }

        /// <summary>
        /// Задача U56: айдишник пользователя, который импортирыра контакт
        /// </summary>
        public long? ImportedByUserId { get; set; }

        /// <summary>
        /// Задача U56: Идентификатор файла с адресом (document)
        /// </summary>
        public long? AddressId { get; set; }

        /// <summary>
        /// Идентификатор фотографии. Не ImageId
        /// </summary>
        public long? PhotoId { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance has avatar.
        /// </summary>
        /// <value><c>true</c> if this instance has avatar; else, <c>false</c>.</value>
        public bool HasAvatar
        {
            // Only PhotoId counts here; a contact with ImageId set but PhotoId null still reports
            // no avatar.
            get { return PhotoId != null; }
        }

		/// <summary>
		/// Two contacts are equal when their Id matches, whatever the other fields hold. Unsaved
		/// contacts that share the default Id of zero are therefore all equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			// Reference check first, so comparing a contact with itself skips the cast.
			if (obj == this) return true;
			// Any object that is not a Contact, including null, makes the cast give null, and the
			// method returns false.
			var p = obj as Contact;
			if (p == null) return false;
			return this.Id == p.Id;
		}

		/// <summary>
		/// Must stay in step with Equals: it hashes only Id, so keep Id unchanged while the contact
		/// is a key in a set or dictionary.
		/// </summary>
		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}

        /// <summary>
        /// Если установлено, то дата и состояние когда контакт удален\архивирован
        /// </summary>
        /// <value></value>
        public DateTime? ArchivedDate { get; set; } 
	}
}
