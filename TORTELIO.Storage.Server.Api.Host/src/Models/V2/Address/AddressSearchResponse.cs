/*
 * Wraps the list of address hits returned by a search.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Address
{
    public class AddressSearchResponse
    {
        public List<AddressFindItem> Result { get; set; }
    }
}
