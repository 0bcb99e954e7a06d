/*
 * Stead batch; holds nothing beyond the inherited Elements list.
 */
namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistSteadMessage: PersistAddressMessage
    {
        
    }
}
