using System;
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Dal.Addresses;

namespace TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad
{
    public class PersistHouseMessageHandler: IMessageHandler<PersistHouseMessage>
    {
        private readonly IUploadAddressRepository _uploadAddressRepository;
        public PersistHouseMessageHandler(IUploadAddressRepository uploadAddressRepository)
        {
            _uploadAddressRepository = uploadAddressRepository;
        }

        /// <summary>
        /// Any exception from the repository is swallowed here, so the message counts as handled
        /// even when nothing was stored.
        /// </summary>
        public void Handle(PersistHouseMessage message)
        {
            try
            {
                _uploadAddressRepository.AddHouses(message.Elements);
            }
            catch (Exception e)
            {
            }
        }
    }
}
