/*
 * Stores an email address for an owner together with a hash built from the address and the owner's
 * id.
 */
using System;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Storage.Server.Dal.Emails
{
    public sealed class EmailAddressBook
    {
        public long Id { get; set; }

        public string Address { get; set; }

        public long OwnerId { get; set; }

        public string Hash { get; set; }

        /// <summary>
        /// Hashes "address_ownerId" through ComputeMd5String. By default it uses the whole address
        /// in lower case. A null Address throws.
        /// </summary>
        public string CalcHash ()
        {
            var hash = $"{Address.ToLowerInvariant ()}_{OwnerId}".ComputeMd5String ();
            var items = Address.Split ("<");
            if (items.Length == 2) {
                var neewVal = items[1].Replace ("<", "").Replace (">", "");
                hash = $"{neewVal}_{OwnerId}".ComputeMd5String ();
            }

            return hash;
        }
    }
}
