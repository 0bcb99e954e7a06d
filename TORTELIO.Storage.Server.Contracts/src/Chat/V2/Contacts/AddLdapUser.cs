using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// Group (role) as read from the directory. Members holds member identifiers of the source
    /// group.
    /// </summary>
    public sealed class AdminAddRoleToUser
    {
        public AdminAddRoleToUser()
        {
            // Members starts as an empty list, so readers can enumerate it without a null check.
            Members = new List<string>();
        }

        /// <summary>
        /// Имя группы
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Идентификатор группы
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Идентификатор группы источника данных
        /// </summary>
        public string OriginalUid { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        public List<string> Members { get; set; }


        #region properties for ldap

        /// <summary>
        /// Name of the directory attribute that lists group members.
        /// </summary>
        public string UserMemberField { get; set; }

        /// <summary>
        /// Distinguished name of the group in the directory.
        /// </summary>
        public string Dn { get; set; }

        #endregion
    }
    /// <summary>
    /// Full set of user attributes used when an administrator or a directory import creates a user.
    /// </summary>
    public sealed class AddAdminUserRequest
    {
        /// <summary>
        /// When true, a CustomerId with no matching customer is not created on the fly.
        /// </summary>
        public bool SkipAddCustomerIfNotExists { get; set; }
        /// <summary>
        /// Код клиента на Shost
        /// </summary>
        public int CustomerId { get; set; }

        public string FirstName { get; set; }
        public string Surname { get; set; }
        public string MiddleName { get; set; }
        /// <summary>
        /// Email
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Password for the new account, as supplied by the caller.
        /// </summary>
        public string Password { get; set; }

        public string Phone { get; set; }

        public string Department { get; set; }
        public string Notes { get; set; }
        public System.DateTime? BirthDate { get; set; }
        public string Profile { get; set; }
        /// <summary>
        /// Address identifier. The text form travels separately in Address.
        /// </summary>
        public long? AddressId { get; set; }
        public Gender Gender { get; set; }
        public string PostIndex { get; set; }
        public string Country { get; set; }
        public string Login { get; set; }
        // логин из LDAP
        public string LoginLdap { get; set; }
        public Users.UserType UserType { get; set; }
        public string AdditionalPhoneNumber { get; set; }
        public string UrlServerName { get; set; }
        public Models.UserStatus UserStatus { get; set; }
        public string ExternalId { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Организация
        /// </summary>
        public string Organization { get; set; }
        /// <summary>
        /// Должность
        /// </summary>
        public string Position { get; set; }
        /// <summary>
        /// Manager's directory login, used to link the user to a supervisor.
        /// </summary>
        public string ManagerLdapLogin { get; set; }
        /// <summary>
        /// Confirmation flag passed with the user on creation.
        /// </summary>
        public bool IsConfirmed { get; set; }
        /// <summary>
        /// Storage quota identifier. Null means none is given in the request.
        /// </summary>
        public long? QuotaId { get; set; }
        public bool IsBlocked { get; set; }

        /// <summary>
        /// Дополнительные Email для ALDP-записи
        /// Соединяются по разделителю ";" в одну, добавляемую в ALDP-запись
        /// </summary>
        public string AdditionalEmail { get; set; }

        /// <summary>
        /// Номер команды
        /// </summary>
        public string TeamNumber { get; set; }

        /// <summary>
        /// Email для обмена данными с управляющей компанией
        /// </summary>
        public string LinkEmail { get; set; }
    }
    /// <summary>
    /// One directory entry to import: the user, the user's roles, subordinates and photo.
    /// </summary>
    public sealed class AddLdapUser
    {
        /// <summary>
        /// Информация о пользователе
        /// </summary>
        public AddAdminUserRequest User { get; set; }

        /// <summary>
        /// Список ролей пользователя
        /// </summary>
        public List<AdminAddRoleToUser> Roles { get; set; }

        /// <summary>
        /// Пользователи, руководящие добавляемым пользователем
        /// </summary>
        public List<string> SubordinatesDn { get; set; }

        /// <summary>
        /// Фотография пользователя
        /// </summary>
        public byte[] Image { get; set; }


        #region properties for ldap

        /// <summary>
        /// Distinguished name of the user entry in the directory.
        /// </summary>
        public string Dn { get; set; }

        #endregion
    }
    /// <summary>
    /// Links one manager, given by Uid and Dn, to the users listed in Uids.
    /// </summary>
    public sealed class AddUserManager
    {
        public string ManagerUid { get; set; }

        public string ManagerDn { get; set; }

        public List<string> Uids { get; set; }

    }
}
