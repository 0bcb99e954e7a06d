/*
 * A lighter version of the address book link: ids, name, personal and favorite flags and the
 * nested contact details, without the copied name, job and phone fields.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Dal.Addresses
{
    public sealed class UserAddressBookLinkModel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long AddressBookId { get; set; }

        public long ContactId { get; set; }

        public bool IsPersonal { get; set; }

        public bool IsFavorite { get; set; }

        public ContactDetails Contact { get; set; }
    }
}
