/*
 * Writes an apartment batch: Handle hands the inherited Elements list straight to AddApartments on
 * the upload repository. Nothing is validated or caught, so an empty or null list is handled
 * however the repository handles it.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Dal.Addresses;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistApartmentMessageHandler: IMessageHandler<PersistApartmentMessage>
    {
        private readonly IUploadAddressRepository _uploadAddressRepository;
        public PersistApartmentMessageHandler(IUploadAddressRepository uploadAddressRepository)
        {
            _uploadAddressRepository = uploadAddressRepository;
        }

        public void Handle(PersistApartmentMessage message)
        {
            _uploadAddressRepository.AddApartments(message.Elements);
        }
    }
}
