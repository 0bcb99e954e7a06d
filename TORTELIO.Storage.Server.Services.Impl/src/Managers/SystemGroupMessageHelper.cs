/*
 * Builds the Russian-language system texts used in group chats and push notifications. They cover
 * members joining, leaving, being added or removed, and a group's name or picture being set or
 * changed. Each method only interpolates its arguments into a fixed template, with the group title
 * in double quotes. A null argument turns into empty text inside the template.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    public static class SystemGroupMessageHelper
    {
        /// <summary>
        /// Third-person notice, read by the other members, that one user added another to the named
        /// group.
        /// </summary>
        public static string AddedToGroup(string performedActionUserName, string joinedUserName, string roomTitle)
        {
            return $"{performedActionUserName} добавил(-а) {joinedUserName} в группу \"{roomTitle}\"";
        }

        public static string DeletedFromGroup(string _subject, string _object, string roomTitle)
        {
            return $"{_subject} удалил(-а) {_object} из группы \"{roomTitle}\"";
        }

        public static string UserLeftGroup(string userName, string roomTitle)
        {
            return $"{userName} покинул(-а) группу \"{roomTitle}\"";
        }

        /// <summary>
        /// Joins the user name and group title with a lightning sign; for example, user ⚡ room.
        /// </summary>
        public static string PushTitle(string userName, string roomTitle)
        {
            return $"{userName} ⚡ {roomTitle}";
        }

        /// <summary>
        /// Title-only overload that turns a null title into an empty string instead of passing null
        /// on.
        /// </summary>
        public static string PushTitle(string roomTitle)
        {
            return roomTitle ?? "";
        }

        /// <summary>
        /// Second-person texts here and below address the member who was added or removed.
        /// </summary>
        public static string YouAddedToGroup(string performedActionUserName, string roomTitle)
        {
            return $"{performedActionUserName} добавил(-а) Вас в группу \"{roomTitle}\"";
        }

        public static string UserDeletedFromGroup(string roomTitle)
        {
            return $"Вы удалены из группы \"{roomTitle}\"";
        }

        /// <summary>
        /// Unlike UserLeftGroup, this form takes the leaving user and the group title as _subject
        /// and _object.
        /// </summary>
        public static string Left(string _subject, string _object)
        {
            return $"{_subject} покинул(-а) группу \"{_object}\"";
        }

        public static string Added(string _subject, string _object)
        {
            return $"{_subject} был(-а) добавлен(-а) в группу \"{_object}\"";
        }

        public static string EnteredByInvite(string userName, string roomTitle)
        {
            return $"{userName} присоединился(-ась) к группе \"{roomTitle}\", используя приглашение";
        }

        public static string AddedGroupName(string _subject, string _object)
        {
            return $"{_subject} добавил(-а) название группы \"{_object}\"";
        }

        public static string EditedGroupName(string _subject, string _object)
        {
            return $"{_subject} сменил(-а) название группы на \"{_object}\"";
        }

        /// <summary>
        /// Names both the old and the new title, while the two-argument overload names only the new
        /// one.
        /// </summary>
        public static string EditedGroupName(string _subject, string oldName, string newName)
        {
            return $"{_subject} сменил(-а) название группы \"{oldName}\" на \"{newName}\"";
        }

        /// <summary>
        /// Set and change of the group picture use separate templates, as with the group name
        /// above.
        /// </summary>
        public static string AddedGroupAvatar(string _subject, string _object)
        {
            return $"{_subject} добавил(-а) картинку группы \"{_object}\"";
        }

        public static string EditedGroupAvatar(string _subject, string _object)
        {
            return $"{_subject} сменил(-а) картинку группы \"{_object}\"";
        }
    }
}
