/*
 * Declares user profile and email operations: update, confirmation and undo of email changes, and
 * password confirm and reset. It also covers lookups by token, login, id and jid, and contact-list
 * approval.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services
{
    public interface IChatUserManager
    {
        bool UpdateProfile(UpdateProfileData request);
        string ConfirmEmail(string code, string serverUrl);
        bool ConfirmEmailByForm(string code, string serverUrl);
        void ChangeEmail(ChangeEmailEntity changeEmail);
        string ConfirmPassword(string code);
        void ResetPassword(User user, string server);
        User GetByToken(string token);
        User GetByLogin(string login);
        User Get(long id);
        User GetByJid(string jid);
        /// <summary>
        /// Batch form of GetByJid.
        /// </summary>
        IEnumerable<User> GetByJids(IEnumerable<string> jids);

        string UndoChangeEmail(string code);

        void ConfirmUpdateUserProfileFromContact(long userId, bool approve);

        void SetApprovedByContactList(User user);

        void ChangeAdditionalEmail(string email, User user);
    }
}
