using TORTELIO.Storage.Server.Contracts.Helpers;
using static TORTELIO.Storage.Server.Contracts.Helpers.Extensions;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace TORTELIO.Storage.Server.Services.Address
{
    /// <summary>
    /// Builds a readable address from a hierarchy by walking from an element up to the root.
    /// </summary>
    public class AddressService : IAddressService
    {
        private readonly IAddressRepository _addressRepository;

        /// <summary>
        /// Matches every non-digit character, for stripping input down to digits only.
        /// </summary>
        private readonly Regex _digitalReg =
            new Regex("[^\\d]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public AddressService(IAddressRepository addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public AddressElementShort GetFullPath(long id)
        {
            AddressElementShort model = null;
            // Ordering by Level puts the root first, so the joined name reads from the widest area
            // to the narrowest.
            var addresses = _addressRepository.GetUpTree(id).OrderBy(x => x.Level);
            // An unknown id yields null rather than an empty model.
            if (!addresses.FastAny())
                return model;

            // ObjectId and PostIndex come from the last, deepest element, the one the id points
            // to; the cast gives null if that element is not an AddressElementShort.
            model = new AddressElementShort
            {
                Name = string.Join(" ", addresses.Select(x => x.Name)),
                ObjectId = (addresses.Last() as AddressElementShort).ObjectId,
                PostIndex = (addresses.Last() as AddressElementShort).PostIndex
            };
            return model;
        }

        public IEnumerable<AddressElementShort> Search(string search)
        {
            // Always returns an empty list whatever the search text.
            return new List<AddressElementShort>();
        }
    }
}
