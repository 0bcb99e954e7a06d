namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// The numeric values are stored, so new roles take new numbers. All is a marker for actions
    /// allowed to any role rather than a role given to a user. SuperUser is issued only by the
    /// Admin module.
    /// </summary>
    public enum RoleType
    {
        /// <summary>
        /// Обычный пользователь
        /// </summary>
        User = 0,
        /// <summary>
        /// Администратор
        /// </summary>
        Admin = 1,
        /// <summary>
        /// Суперпользователь. Выдается только модулем Admin
        /// </summary>
        SuperUser = 2,
        /// <summary>
        /// Гость. Вход без указания пароля (только логин, он же email)
        /// </summary>
        Guest = 3,
        /// <summary>
        /// Выдается для действий, которые может выполнять пользователь, какая бы у него роль ни была
        /// </summary>
        All = 4,
        /// <summary>
        /// Роль для работы саппорта
        /// </summary>
        Support = 5,
        /// <summary>
        /// Виртуальный пользователь
        /// </summary>
        Virtual = 6,
        /// <summary>
        /// Скрытый (например, подрядчики). Роль пользователя вида "Дополнительные пользователи" не действуют на него и управлять им через удобный интерфейс портала невозможно
        /// </summary>
        Hidden = 7,

        SuperAdmin = SuperUser,
        SuperAdmins = SuperUser,
        Admins = Admin,
        CustomerAdmin = Admin,
        Simple = User,
        Custom = User,
        Role = User,
        Group = User,
        Agent = Guest,
        IntraNetUsers = All,
        System = All,
        Customer = All
    }

}
