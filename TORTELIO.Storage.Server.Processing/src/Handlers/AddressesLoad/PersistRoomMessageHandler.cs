/*
 * Handle sends the room batch's Elements to AddRooms on the upload repository unchanged. There is
 * no validation or catch here, so repository errors surface to the caller.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Dal.Addresses;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistRoomMessageHandler: IMessageHandler<PersistRoomMessage>
    {
        private readonly IUploadAddressRepository _uploadAddressRepository;
        public PersistRoomMessageHandler(IUploadAddressRepository uploadAddressRepository)
        {
            _uploadAddressRepository = uploadAddressRepository;
        }

        public void Handle(PersistRoomMessage message)
        {
            _uploadAddressRepository.AddRooms(message.Elements);
        }
    }
}
