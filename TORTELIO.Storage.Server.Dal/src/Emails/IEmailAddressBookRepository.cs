/*
 * Contract for saving address book entries in bulk, searching an owner's entries by a text pattern
 * and deleting entries by id for a user.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public interface IEmailAddressBookRepository
    {
        void Save(List<EmailAddressBook> items);

        List<EmailAddressBook> Get(long ownerId, string like);

        void Delete(List<long> ids, long userId);
    }
}
