/*
 * Carplace batch with no members beyond the inherited Elements list.
 */
namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistCarplaceMessage: PersistAddressMessage
    {
        
    }
}
