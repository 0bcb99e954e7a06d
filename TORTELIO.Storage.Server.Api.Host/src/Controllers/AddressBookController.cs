/*
 * Exposes the signed-in user's address books and their contact links over HTTP. Each action takes
 * CurrentUser from the base controller and passes it, with the request data, to
 * IAddressBookService, then wraps the service result in an HTTP response. Missing bodies get 400
 * and failed searches get 404. The two link-query actions both end in GetLinks and send back an
 * object with Items, built through Map, and Total.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// Every action here needs an authenticated caller, and the route resolves to
    /// api/v1/AddressBook.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route ("api/v1/[controller]")]
    public class AddressBookController : BaseController
    {
        private readonly IAddressBookService _addressBookService;
        /// <summary>
        /// Read only by the SaveLink action, which refuses the request when profile access is off.
        /// </summary>
        private readonly ISecuritySettings _securitySettings;

        public AddressBookController (IAddressBookService addressBookService, ISecuritySettings securitySettings)
        {
            _addressBookService = addressBookService;
            _securitySettings = securitySettings;
        }

        [HttpGet]
        public IActionResult Items ()
        {
            var user = CurrentUser;
            var data = _addressBookService.GetUserAddressBooks (user);
            return Ok (data);
        }

        [HttpPut]
        [Route ("Move")]
        public IActionResult Move (long id, long linkId)
        {
            var user = CurrentUser;
            // The service receives the caller together with both ids, and whatever it returns is
            // sent back unchanged.
            var result = _addressBookService.MoveLink (id, linkId, user);

            return Ok (result);
        }

        [HttpDelete]
        public IActionResult Delete (long id)
        {
            var user = CurrentUser;
            var item = _addressBookService.Delete (id, user);

            return Ok (item);
        }

        [HttpDelete]
        [Route("DeleteLink")]
        public IActionResult DeleteLink(long id)
        {

            // Once the service call returns, the response is always true; only an exception thrown
            // by the service changes the outcome.
            _addressBookService.DeleteLink(id, CurrentUser);
            return Ok (true);
        }


        [HttpPost]
        [Route ("Save")]
        public IActionResult Save ([FromBody] UserAddressBook item)
        {
            if (item == null) return BadRequest ();
            var data = _addressBookService.Save (item, CurrentUser);
            return Ok (data);
        }

        [HttpPost]
        [Route ("SaveLink")]
        public IActionResult Save ([FromBody] UserAddressBookLink item)
        {
            // A body with no Contact is rejected before the security check, so such a request gets
            // a plain 400 even when profile access is disabled.
            if (item?.Contact == null) return BadRequest ();

            // When CanAccessProfile is false, the link is not saved and the caller gets 400 with
            // the text "Can not Access".
            if (!_securitySettings.CanAccessProfile) return BadRequest ("Can not Access");

            var data = _addressBookService.SaveLink (item, CurrentUser);
            return Ok (data);
        }



        [Route ("Link")]
        [HttpGet]
        public IActionResult GetLink (long id)
        {
            // The sign of id chooses its meaning. A negative value is a contact id with its sign
            // flipped, so -5 becomes contact 5. A positive value, or zero, is a link id, and the
            // contact id is taken from that link.
            var contactId = id;
            if (contactId < 0)
            {
                contactId = -contactId;
            } else
            {
                var link = _addressBookService.GetLinkById (id);
                if (link == null)
                {
                    // An unknown link id ends the request with a NotFound ApiException, and no
                    // links are queried.
                    throw new ApiException (ApiStatusCode.NotFound, $"Address book link not found {id}");
                }
                contactId = link.ContactId;
            }

            // All of the current user's links to the resolved contact are fetched, not only the
            // link that was asked for.
            var links = _addressBookService.GetLinks (new AddressBookRequestData
            {
                ContactIds = new List<long> { contactId },
                User = CurrentUser
            });

            return Ok (new
            {
                Items = links.Select(Map),
                Total = links.Count
            });
        }

        /// <summary>
        /// Copies seven fields of the link into the response model, leaving out any other members
        /// of the entity.
        /// </summary>
        private static UserAddressBookLinkModel Map(UserAddressBookLink x)
        {
            return new UserAddressBookLinkModel
            {
                AddressBookId = x.AddressBookId,
                Contact = x.Contact,
                ContactId = x.ContactId,
                Id = x.Id,
                IsFavorite = x.IsFavorite,
                Name = x.Name,
                IsPersonal = x.IsPersonal
            };
        }

        [Route ("Links")]
        [HttpPost]
        public IActionResult Links ([FromBody] AddressBookRequestData request)
        {
            // Any User value sent in the body is replaced by the caller before the query runs.
            request.User = CurrentUser;

            if (!string.IsNullOrWhiteSpace (request.Phone))
            {
                // Only phones that are not blank are normalized, so empty or whitespace values
                // reach GetLinks as they were sent.
                request.Phone = Contracts.Helpers.AdditionalStringExtensions.NormalizePhone(request.Phone);
            }

            var links = _addressBookService.GetLinks (request);
            return Ok (new
            {
                Items = links.Select(Map),
                Total = links.Count
            });
        }

        [Route ("Search")]
        [HttpPost]
        public IActionResult Search ([FromBody] ContactDetails request)
        {
            if (request == null) return BadRequest ();

            // This call does not pass the current user, so the search depends only on the contact
            // details in the body.
            var item = _addressBookService.SearchContact (request);

            if (item == null)
            {
                return NotFound ();
            }

            return Ok (item);


        }
    }
}
