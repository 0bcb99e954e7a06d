/*
 * Handles a PersistAddressMessage by passing its element list unchanged to AddAddresses on the
 * upload repository. There is no null check or error handling here, so whatever the repository
 * does with the list, including throwing, reaches the caller.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Dal.Addresses;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistAddressMessageHandler: IMessageHandler<PersistAddressMessage>
    {
        private readonly IUploadAddressRepository _uploadAddressRepository;
        public PersistAddressMessageHandler(IUploadAddressRepository uploadAddressRepository)
        {
            _uploadAddressRepository = uploadAddressRepository;
        }

        public void Handle(PersistAddressMessage message)
        {
            _uploadAddressRepository.AddAddresses(message.Elements);
        }
    }
}
