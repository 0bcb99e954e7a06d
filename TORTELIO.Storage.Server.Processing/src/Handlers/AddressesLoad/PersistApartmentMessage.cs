/*
 * Apartment batch; adds no members, reusing the inherited Elements list.
 */
namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistApartmentMessage: PersistAddressMessage
    {
        
    }
}
