/*
 * Message with a list of address elements; the apartment, carplace, house, room and stead messages
 * inherit it.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistAddressMessage
    {
        public List<AddressElement> Elements { get; set; }
    }
}
