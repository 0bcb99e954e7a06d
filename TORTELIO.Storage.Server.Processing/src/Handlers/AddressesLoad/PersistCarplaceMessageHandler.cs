/*
 * Handle forwards the carplace batch's Elements to the repository method AddCarPlaceses as is,
 * without checks or error handling, so any exception from the repository reaches the caller.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Dal.Addresses;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistCarplaceMessageHandler: IMessageHandler<PersistCarplaceMessage>
    {
        private readonly IUploadAddressRepository _uploadAddressRepository;
        public PersistCarplaceMessageHandler(IUploadAddressRepository uploadAddressRepository)
        {
            _uploadAddressRepository = uploadAddressRepository;
        }

        public void Handle(PersistCarplaceMessage message)
        {
            _uploadAddressRepository.AddCarPlaceses(message.Elements);
        }
    }
}
