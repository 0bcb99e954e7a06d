namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    /// <summary>
    /// The stored value is the number, so existing entries must keep their numbers.
    /// </summary>
    public enum ConfirmRequestKeyEnum
    {
        /// <summary>
        /// Подтверждение изменения E-mail
        /// </summary>
        Email = 0,

        /// <summary>
        /// Сброс пароля
        /// </summary>
        ResetPasword = 1,
        /// <summary>
        /// Отмена изменения E-mail
        /// </summary>
        UndoChangeEmail = 2,
        /// <summary>
        /// Подтверждение сохранения данных пользователя
        /// </summary>
        UserData = 3,
        /// <summary>
        /// Сброс пароля через неавторизованный доступ
        /// </summary>
        ResetPaswordByUser = 4,
        /// <summary>
        /// Приглашение
        /// </summary>
        Invite = 5,

        UpdateUserProfileFromContact = 6,
        ResetPasswordCode = ResetPaswordByUser
    }
}
