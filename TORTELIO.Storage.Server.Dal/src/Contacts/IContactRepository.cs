/*
 * Contact store contract. Contacts are fetched by id, ids, phone(s), jid or email, saved as lists,
 * searched by request and deleted. GetNewJidNumber returns a string, and Union takes a kept id and
 * a deleted id.
 */
using System.Collections.Generic;

using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Dal.Contacts
{
    public interface IContactRepository
    {
        void UpdateAvatar(long id, long? imageId);

        List<Contact> GetAll();

        void Delete(long id);

        Contact Get(long id);

        List<Contact> Get(List<long> ids);

        List<Contact> GetUsersByPhones(List<string> ids);

        Contact GetByPhone(string phone);

        Contact GetByJid(string jid);

        Contact GetByEmail(string email);

        List<Contact> Save(List<Contact> items);

        string GetNewJidNumber();

        List<Contact> Search(ContactSearchRequest request);

        void Union(long id, long deleteId);
    }
}
