/*
 * Message carrying a batch of address relations for the upload repository's AddRelations call.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistAddressRelationMessage
    {
        public List<AddressRelation> Elements { get; set; }
    }
}
