/*
 * Contract for the mailboxes linked to users: lookup by user, id or address, saving, deleting, and
 * a short list of active mailboxes.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IUserEmailRepository
    {
        List<UserEmail> GetByUserId(long userId, ISessionContext sessionContext = null);

        List<UserEmail> GetShortActiveEmails();

        UserEmail Save(UserEmail item);

        void Delete(long id);

        List<UserEmail> GetAll();

        UserEmail GetById(long id);

        UserEmail GetByEmail(string email, long userId);
    }
}
