/*
 * Manages a user's address books and the links that attach shared contacts to them. Contacts are
 * found by lowercased email; if none is found, a new contact is saved. EnsureContact then links it
 * into a book only if no link exists yet, so repeated calls add nothing. Every book and link
 * operation first confirms, through GetBook, that the book belongs to the current user. The Main
 * book is created lazily by GetMain and can never be made through Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// The user's address books and the contacts linked into them. Every user has a main address
    /// book, made on first use; addresses the user writes to or invites are linked into it.
    /// </summary>
    public sealed class AddressBookService : IAddressBookService
    {
        private readonly IUserAddressBookRepository _addressBookRepository;
        private readonly IContactRepository _contactRepository;

        public AddressBookService(IUserAddressBookRepository addressBookRepository, IContactRepository contactRepository)
        {
            _addressBookRepository = addressBookRepository;
            _contactRepository = contactRepository;
        }

        public UserAddressBookLink GetLinkById(long id)
        {
            return _addressBookRepository.GetLink(id);
        }

        /// <summary>
        /// Email takes precedence. Without one, the first mobile phone is used, else the first work
        /// phone, and the result is null when neither is present.
        /// </summary>
        public Contact SearchContact(ContactDetails request)
        {
            if (!string.IsNullOrWhiteSpace(request.Email))
                return _contactRepository.GetByEmail(request.Email.ToLowerInvariant());

            var phone = request.MobilePhone?.FirstOrDefault() ?? request.WorkPhone?.FirstOrDefault();
            return string.IsNullOrWhiteSpace(phone) ? null : _contactRepository.GetByPhone(phone);
        }

        public UserAddressBookLink SaveLink(UserAddressBookLink item, User currentUser)
        {
            // An existing link may only be edited when its current book belongs to the user.
            if (item.Id > 0)
                CheckOwner(_addressBookRepository.GetLink(item.Id), currentUser);

            // A given book must be the user's own; an id of 0 or less puts the link into the Main
            // book.
            item.AddressBookId = item.AddressBookId > 0 ? GetBook(item.AddressBookId, currentUser).Id : GetMain(currentUser).Id;
            item.Email ??= item.Contact?.Email;
            item.Name ??= item.Contact?.FullName;
            // Without a contact id, the contact is found or created from the link's own name
            // fields. The given contact's values take precedence over them.
            if (item.ContactId == 0)
            {
                item.ContactId = EnsureContact(new Contact
                {
                    Email = item.Email,
                    FullName = item.Contact?.FullName ?? item.Name,
                    FirstName = item.Contact?.FirstName ?? item.FirstName,
                    Surname = item.Contact?.Surname ?? item.Surname,
                    MiddleName = item.Contact?.MiddleName ?? item.MiddleName
                }, currentUser, item.AddressBookId);
                // The contact's link is made with it: the given data goes onto that link.
                item.Id = _addressBookRepository.GetLinkByContactIds(new List<long> { item.ContactId }, new List<long> { item.AddressBookId }).FirstOrDefault()?.Id ?? 0;
            }

            // The owner is always reset to the current user, whatever the caller sent.
            item.OwnerId = currentUser.Id;
            _addressBookRepository.SaveLink(item);
            // When the link still has no Id after saving, it is read back by its contact and book
            // pair.
            return item.Id > 0 ? item : _addressBookRepository.GetLinkByContactIds(new List<long> { item.ContactId }, new List<long> { item.AddressBookId }).FirstOrDefault();
        }

        public List<UserAddressBook> GetUserAddressBooks(User user)
        {
            // Called first so that the Main book exists before the list is read.
            GetMain(user);
            return _addressBookRepository.Get(user);
        }

        public bool Delete(long id, User currentUser)
        {
            // Throws unless the book exists and belongs to the user.
            GetBook(id, currentUser);
            _addressBookRepository.Delete(id);
            return true;
        }

        public bool MoveLink(long id, long linkId, User currentUser)
        {
            // Both the link's current book and the target book must belong to the user.
            var link = CheckOwner(_addressBookRepository.GetLink(linkId), currentUser);
            link.AddressBookId = GetBook(id, currentUser).Id;
            _addressBookRepository.SaveLink(link);
            return true;
        }

        public bool DeleteLink(long id, User currentUser)
        {
            CheckOwner(_addressBookRepository.GetLink(id), currentUser);
            _addressBookRepository.DeleteLinks(new List<long> { id });
            return true;
        }

        public UserAddressBook Save(UserAddressBook addressBook, User currentUser)
        {
            // An existing book keeps its stored type. A new book asking for Main is turned into a
            // User book, so GetMain stays the only place a Main book is made.
            if (addressBook.Id > 0)
                addressBook.Type = GetBook(addressBook.Id, currentUser).Type;
            else if (addressBook.Type == UserAddressBookType.Main)
                addressBook.Type = UserAddressBookType.User;

            addressBook.OwnerId = currentUser.Id;
            return _addressBookRepository.Save(addressBook);
        }

        public void SaveLink(List<string> linkEmails, User currentUser)
        {
            foreach (var address in linkEmails ?? new List<string>())
            {
                var mailbox = MimeKit.MailboxAddress.TryParse(address, out var parsed) ? parsed : null;
                if (mailbox != null)
                    EnsureContact(new Contact { Email = mailbox.Address, FullName = mailbox.Name }, currentUser);
            }
        }

        public List<UserAddressBookLink> GetLinks(AddressBookRequestData request)
        {
            // Matching on the query is always by "like", and a missing Count defaults to 100
            // results.
            return _addressBookRepository.GetLinks(new UserAddressBookRequest
            {
                AddressBookIds = request.Ids,
                Ids = request.ContactIds?.ToArray(),
                Query = request.Like,
                UseLike = true,
                Email = request.Email,
                Phone = request.Phone,
                User = request.User,
                Offset = request.Offset,
                Size = request.Count ?? 100,
                SortOrderField = request.OrderField,
                SortOrder = request.SortOrder
            });
        }

        public long EnsureContact(Contact query, User user)
        {
            return EnsureContact(query, user, GetMain(user).Id);
        }

        private long EnsureContact(Contact query, User user, long addressBookId)
        {
            // A query with no email never matches, so it always creates a new contact.
            var contact = string.IsNullOrWhiteSpace(query.Email) ? null : _contactRepository.GetByEmail(query.Email.ToLowerInvariant());
            if (contact == null)
            {
                // A new contact with no name parts gets FullName, or failing that the email, as
                // its first name.
                if (string.IsNullOrEmpty(query.FirstName) && string.IsNullOrEmpty(query.Surname) && string.IsNullOrEmpty(query.MiddleName))
                    query.FirstName = query.FullName ?? query.Email;
                contact = _contactRepository.Save(new List<Contact> { query }).First();
            }

            // The link is added only when the contact is not already in that book, so repeated
            // calls never create duplicates.
            if (!_addressBookRepository.GetLinkByContactIds(new List<long> { contact.Id }, new List<long> { addressBookId }).Any())
            {
                _addressBookRepository.SaveLink(new UserAddressBookLink
                {
                    AddressBookId = addressBookId,
                    ContactId = contact.Id,
                    OwnerId = user.Id,
                    Email = contact.Email,
                    Name = contact.FullName
                });
            }

            return contact.Id;
        }

        private UserAddressBook GetMain(User user)
        {
            // Creates the "Main" book on first use, so callers always get one back.
            return _addressBookRepository.Get(user).FirstOrDefault(x => x.Type == UserAddressBookType.Main)
                   ?? _addressBookRepository.Save(new UserAddressBook { Name = "Main", OwnerId = user.Id, Type = UserAddressBookType.Main });
        }

        private UserAddressBook GetBook(long id, User user)
        {
            // Throws NotFound for an unknown id and AccessDenied when the book is another user's.
            var book = _addressBookRepository.Get(new List<long> { id }).FirstOrDefault()
                       ?? throw new ApiException(ApiStatusCode.NotFound, $"Address book not found {id}");
            if (book.OwnerId != user.Id)
                throw new ApiException(ApiStatusCode.AccessDenied, $"Address book {id} belongs to another user");

            return book;
        }

        /// <summary>
        /// Ownership is judged by the owner of the link's book, not by the link's own OwnerId.
        /// </summary>
        private UserAddressBookLink CheckOwner(UserAddressBookLink link, User user)
        {
            if (link == null)
                throw new ApiException(ApiStatusCode.NotFound, "Address book link not found");

            GetBook(link.AddressBookId, user);
            return link;
        }
    }
}
