/*
 * House batch; the class only reuses the inherited Elements list.
 */
using TORTELIO.Storage.Server.Dal.Addresses.Entities;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistHouseMessage: PersistAddressMessage
    {
        
    }
}
