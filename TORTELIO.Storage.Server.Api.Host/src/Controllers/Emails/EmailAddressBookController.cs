/*
 * Serves the signed-in user's e-mail address book over an authorized API, with listing, deleting
 * and saving all scoped to the caller's id. Listing reads saved entries first. Only when that list
 * is empty does it build a fallback from the address-book service's links, reshaped into the same
 * EmailAddressBook form. Saving and deleting go straight to the repository, and the owner always
 * comes from the current user, never from the request.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Emails
{

    [Authorize]
    [Route ("api/v1/[controller]")]
    public class  EmailAddressBookController : BaseController
    {
        private readonly IEmailAddressBookRepository _addressBookRepository;
        private readonly IAddressBookService _addressBookService;

        public EmailAddressBookController(IEmailAddressBookRepository addressBookRepository, IAddressBookService addressBookService)
        {
            _addressBookRepository = addressBookRepository;
            _addressBookService = addressBookService;
        }

        [HttpGet]
        [Route ("")]
        public IActionResult Get(string like = null)
        {
            var user = CurrentUser;

            var list = _addressBookRepository.Get(user.Id, like);

            // Saved entries win. The fallback runs only when FastAny reports the list empty, and
            // it passes the same like filter with a cap of 500 links.
            if (!list.FastAny())
            {
                var links = _addressBookService.GetLinks(new AddressBookRequestData
                {
                    Like = like,
                    Count = 500,
                    User = user,
                });
                // Links with a blank e-mail are dropped. Each remaining link becomes an address
                // made of the quoted full name followed by the e-mail in angle brackets. These
                // entries are built in memory only and are not saved.
                list = links.Where(p => !string.IsNullOrWhiteSpace(p.Email)).Select(p => new EmailAddressBook
                {
                    Address = $"\"{p.GetFullName()}\" <{p.Email}>",
                    Id = p.Id,
                    OwnerId = user.Id,
                }).ToList();
            }
            return Ok(list);
        }

        [HttpDelete]
        [Route ("")]
        public IActionResult Delete(long id)
        {
            // The single id is wrapped in a list and passed along with the caller's id as the
            // owner.
            _addressBookRepository.Delete(new List<long> { id }, CurrentUser.Id);
            return Ok();
        }

        [HttpPost ]
        [Route ("Save")]
        public IActionResult Send([FromBody] EmailAddressBook item)
        {
            if (item == null)
                return BadRequest();

            // Any owner id sent by the client is overwritten, so the entry is always saved under
            // the caller.
            item.OwnerId = CurrentUser.Id;
            _addressBookRepository.Save(new List<EmailAddressBook>{item});

            return Ok(item);
        }
    }
}
