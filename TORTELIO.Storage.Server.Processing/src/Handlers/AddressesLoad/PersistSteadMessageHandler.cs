/*
 * Handle passes the stead batch's Elements to AddSteads on the upload repository as is. No check
 * or catch sits in between, so a repository exception surfaces to whoever called Handle.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Dal.Addresses;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistSteadMessageHandler: IMessageHandler<PersistSteadMessage>
    {
        private readonly IUploadAddressRepository _uploadAddressRepository;
        public PersistSteadMessageHandler(IUploadAddressRepository uploadAddressRepository)
        {
            _uploadAddressRepository = uploadAddressRepository;
        }

        public void Handle(PersistSteadMessage message)
        {
            _uploadAddressRepository.AddSteads(message.Elements);
        }
    }
}
