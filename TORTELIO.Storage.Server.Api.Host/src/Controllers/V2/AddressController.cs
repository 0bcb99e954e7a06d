/*
 * Offers a version-2 address search. The search string from the request body goes to the address
 * service, and each match is mapped to an item with its object id, name and postal index. A
 * missing body gets 400, and callers who are not admins get status 406 before any search runs.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Models.V2.Address;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;
using TORTELIO.Storage.Server.Services.Address;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
    #region Api Controller

    /// <summary>
    /// Контроллер для работы с адресами
    /// </summary>
    [Route("api/v2/[controller]")]
    public class AddressController : BaseControllerV2
    {
        private readonly IAddressService _addressService;

        public AddressController(IAddressService addressService)
        {
            _addressService = addressService;
        }

        #region Search

        /// <summary>
        /// Метод возвращает найденные по строке поиска адреса
        /// </summary>
        /// <param name="request">Объект для поиска</param>
        /// <returns>Объект с найденными адресами</returns>
        [HttpPost]
        [Route("search")]
        public IActionResult Search([FromBody]AddressSearchRequest request)
        {
            if (request == null)
                return BadRequest();

            // The admin check comes after the null check, so an empty body gives 400 even for a
            // non-admin.
            if (!CurrentUser.IsAdmin())
                return StatusCode(406);

            // Each service result's ObjectId becomes the item's Id, and the list is built in full
            // before the response is returned.
            var response = new AddressSearchResponse()
            {
                Result = _addressService.Search(request.Search)
                    .Select(x=>new AddressFindItem()
                    {
                        Id = x.ObjectId,
                        Name = x.Name,
                        PostIndex = x.PostIndex,
                    }).ToList()
            };
            
            return Ok(response);
        }
        #endregion
    }
    #endregion
}
