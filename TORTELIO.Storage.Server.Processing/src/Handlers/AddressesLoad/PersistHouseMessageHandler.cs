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
        /// Any exception from the repository is passed on to the caller, so the message does not
        /// count as handled when nothing was stored.
        /// </summary>
        public void Handle(PersistHouseMessage message)
        {
            try
            {
                _uploadAddressRepository.AddHouses(message.Elements);
            }
            catch (Exception e)
            {
                throw;
            }
        }
    }
}
