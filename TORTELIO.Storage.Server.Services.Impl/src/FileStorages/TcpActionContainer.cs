/*
 * Holds one TCP folder storage service together with a busy flag, a call count and a last-use
 * time.
 */
using System;
using FileStorage.Contracts.Rest.Impl;

namespace TORTELIO.Storage.Server.Services.Impl.FileStorages
{
    internal sealed class TcpActionContainer
    {
        public bool _isBusy;

        public long CallCount;

        public DateTime LastUse;

        public ITcpFolderStorageService Service;

        public TcpActionContainer(ITcpFolderStorageService service)
        {
            LastUse = DateTime.UtcNow;
            Service = service;
        }

        /// <summary>
        /// Setting the flag either way also stamps LastUse with the current UTC time.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            set
            {
                _isBusy = value;
                LastUse = DateTime.UtcNow;
            }
        }
    }
}
