/*
 * Resolves addresses to readable full paths and searches them by free text through
 * IAddressRepository. GetFullPath sorts an element's GetUpTree chain by Level and joins the names
 * with spaces. Search finds places by name words first, then houses under those places by number
 * words. It checks each hit by rebuilding its path with GetFullPath.
 */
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
    public class AddressService : IAddressService
    {
        private readonly IAddressRepository _addressRepository;

        /// <summary>
        /// Matches every non-digit character, so stripping these leaves only the digits: "12a"
        /// keeps "12" and counts as a number word, while "Main" keeps nothing and counts as a name.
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
            // The sorted query is lazy, so FastAny, the Select and both Last calls below each
            // enumerate and sort it again.
            var addresses = _addressRepository.GetUpTree(id).OrderBy(x => x.Level);
            // An id with no chain yields null, which Search drops.
            if (!addresses.FastAny())
                return model;

            // ObjectId and PostIndex come from the last, deepest element, the one the id points
            // to.
            model = new AddressElementShort
            {
                Name = string.Join(" ", addresses.Select(x => x.Name)),
                ObjectId = addresses.Last().ObjectId,
                PostIndex = addresses.Last().PostIndex
            };
            return model;
        }

        /// <summary>
        /// Words with digits name a house, the other words the places above it (region, city,
        /// street); an address is found when its full path holds every word.
        /// </summary>
        public IEnumerable<AddressElementShort> Search(string search)
        {
            var words = (search ?? string.Empty).Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            var numbers = words.Where(x => _digitalReg.Replace(x, string.Empty).Length > 0).ToList();
            // Except also removes duplicate names.
            var names = words.Except(numbers).ToList();
            var places = names.FastAny()
                ? _addressRepository.Search(names, null, AddressObjType.Address)
                    .Where(x => names.Any(n => x.Name.Contains(n, System.StringComparison.OrdinalIgnoreCase))).ToList()
                : new List<AddressElement>();
            // With no name words nothing is searched, so a query made only of numbers returns an
            // empty list.
            if (!places.FastAny())
                return new List<AddressElementShort>();

            // A house is kept only if a space-separated token of its name equals a number word
            // exactly and case-sensitively: "12" matches "12" but not "12a".
            var found = numbers.FastAny()
                ? _addressRepository.Search(numbers, places.Select(x => x.ObjectId).ToList(), AddressObjType.House)
                    .Where(x => numbers.Any(n => x.Name.Split(' ').Contains(n))).ToList()
                : places;
            // Every query word, numbers included, must appear in the rebuilt path. Because the
            // chain is lazy, GetFullPath stops being called once 20 results pass the filter.
            return found.Select(x => GetFullPath(x.ObjectId))
                .Where(x => x != null && words.All(w => x.Name.Contains(w, System.StringComparison.OrdinalIgnoreCase)))
                .Take(20).ToList();
        }
    }
}
