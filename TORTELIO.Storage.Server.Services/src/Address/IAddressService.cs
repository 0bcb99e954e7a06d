using TORTELIO.Storage.Server.Dal.Addresses.Entities;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Address
{
    /// <summary>
    /// Address service.
    /// </summary>
    public interface IAddressService
    {
        /// <summary>
        /// Gets full path by address id.
        /// </summary>
        /// <param name="id">Address id.</param>
        /// <returns>Returns address objects full path models.</returns>
        AddressElementShort GetFullPath(long id);

        /// <summary>
        /// Search address by string.
        /// </summary>
        /// <param name="search">Search string.</param>
        /// <returns>Return Addresses.</returns>
        IEnumerable<AddressElementShort> Search(string search);
    }
}
