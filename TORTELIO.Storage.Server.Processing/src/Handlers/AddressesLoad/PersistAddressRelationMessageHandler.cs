/*
 * Stores a batch of address relations: Handle passes the message's list directly to AddRelations
 * on the upload repository. There is no filtering, null check or exception handling, so repository
 * failures propagate to the caller.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Dal.Addresses;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistAddressRelationMessageHandler: IMessageHandler<PersistAddressRelationMessage>
    {
        private readonly IUploadAddressRepository _uploadAddressRepository;
        public PersistAddressRelationMessageHandler(IUploadAddressRepository uploadAddressRepository)
        {
            _uploadAddressRepository = uploadAddressRepository;
        }

        public void Handle(PersistAddressRelationMessage message)
        {
            _uploadAddressRepository.AddRelations(message.Elements);
        }
    }
}
