/*
 * Serves contact lookup, search, recommendations and invitations. Every lookup or search result
 * goes through the contact access service's CheckPermissions for the current user before it is
 * returned. Invitations are not carried out in the request: they are published as
 * InviteContactsExMessage through the RabbitMQ service. Profile updates go to the registration
 * manager together with the caller's access token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Contacts;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.SearchServices;
using TORTELIO.Storage.Server.Services.SearchServices.Enitites;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v2/[controller]")]
    [Obsolete("Delete", true)]
    public class ChatContactsController : BaseControllerV2Disabled
    {
        private readonly ISearchContactsService _contactsService;
        private readonly IRegistrationManager _registrationManager;
        private readonly IUserRepository _userRepository;
        private readonly IRabbitMqService _rabbitMqService;
        /// <summary>
        /// Every contact or contact list returned by this controller is passed through this service
        /// first.
        /// </summary>
        private readonly IContactAccessService _contactAccessService;

        public ChatContactsController(
            ISearchContactsService contactsService,
            IRegistrationManager registrationManager,
            IUserRepository userRepository,
            IRabbitMqService rabbitMqService,
            IContactAccessService contactAccessService)
        {
            _contactsService = contactsService;
            _registrationManager = registrationManager;
            _userRepository = userRepository;
            _rabbitMqService = rabbitMqService;
            _contactAccessService = contactAccessService;
        }

        /// <summary>
        /// Runs the action on the thread pool and waits up to interval milliseconds, 5000 by
        /// default. After a timeout it returns while the action keeps running; if the action throws
        /// before the timeout, Wait rethrows the error as an AggregateException.
        /// </summary>
        private static void RunWait(Action action, int interval = 5000)
        {
            var task = Task.Factory.StartNew(action);
            task.Wait(interval);
        }

        [HttpGet]
        [Route("GetChatUsers")]
        public IActionResult GetChatUsers(int? state)
        {
            var id = CurrentUser.Id;
            // The int is cast to ChatUserRelationState with no range check, so any number reaches
            // the service; with no state, all relations are fetched.
            if (state != null)
            {
                var contacts = _contactsService.Get(id, (ChatUserRelationState)state);
                return Ok(_contactAccessService.CheckPermissions(contacts, CurrentUser).ToList());
            }

            var res = _contactsService.Get(id);
            return Ok(_contactAccessService.CheckPermissions(res, CurrentUser).ToList());
        }


        [HttpGet]
        [Route("Search")]
        public IActionResult Search(string query)
        {
            var result = new List<ShortContact>();
            result = _contactsService.Search(new SearchContactsServiceRequest
            {
                Query = query,
                CurrentUserType = (int) CurrentUser.Type
            });
            var hidden = _contactAccessService.CheckPermissions(result, CurrentUser).ToList();
            // The GET search leaves out the caller's own contact after the permission check, but
            // the POST search keeps it.
            return Ok(hidden.Where(x => x.Id != CurrentUser.ContactId).ToList());
        }

        [HttpPost]
        [Route("Search")]
        public IActionResult SearchPost([FromBody] SearchContactsServiceRequest data)
        {
            // CurrentUserType is always overwritten from the server-side user, so the value the
            // client sends is ignored; a null body fails here with NullReferenceException.
            data.CurrentUserType = (int) CurrentUser.Type;
            var result = _contactsService.Search(data);
            return Ok(_contactAccessService.CheckPermissions(result, CurrentUser).ToList());
        }

        [HttpGet]
        [Route("GetContact")]
        public IActionResult GetContact(long id)
        {
            var x = _contactsService.GetContact(id);
            return Ok(_contactAccessService.CheckPermissions(x, CurrentUser));
        }

        [HttpGet]
        [Route("GetContactByText")]
        public IActionResult GetContactByText(string text)
        {
            var x = _contactsService.GetContactByEmailOrPhone(text);
            return Ok(_contactAccessService.CheckPermissions(x, CurrentUser));
        }

        [HttpGet]
        [Route("GetContactByUser")]
        public IActionResult GetContactByUser(long? id = null, string jid = null)
        {
            // id takes precedence over jid. When neither is given the response is an empty 200,
            // and an unknown id passes null on to CheckPermissions.
            if (id != null)
            {
                var user = _userRepository.Get(id.Value)?.MapContactDetails();
                return Ok(_contactAccessService.CheckPermissions(user, CurrentUser));
            }
            if (!string.IsNullOrEmpty(jid))
            {
                // The jid is normalized before the lookup, so the service compares it in
                // NormalizeJid's form.
                var user = _contactsService.GetUser(jid.NormalizeJid());
                return Ok(_contactAccessService.CheckPermissions(user, CurrentUser));
            }
            return Ok();
        }

        [HttpGet]
        [Route("InviteContact")]
        public IActionResult InviteContact(long id, string groupUid = null)
        {
            // The single id is wrapped in a one-item list. GroupUid is set only when it is
            // non-empty, so an empty string keeps the message's default.
            var message = new InviteContactsExMessage
            {
                OwnerId = CurrentUser.Id,
                ContactIds = new List<long> {id}
            };
            if (!string.IsNullOrEmpty(groupUid))
                message.GroupUid = groupUid;
            _rabbitMqService.Publish(message);
            return Ok(true);
        }

        [HttpPost]
        [Route("InviteContacts")]
        public IActionResult InviteContacts(InviteContactsRequest request)
        {
            // A missing body or a null Ids list returns false instead of an error; an empty list
            // is still published.
            if (request?.Ids == null)
                return Ok(false);

            var result = new InviteContactsExMessage()
            {
                OwnerId = CurrentUser.Id,
                ContactIds = request.Ids,
                GroupUid = request.GroupUid
            };
            _rabbitMqService.Publish(result);
            return Ok(true);
        }

        [HttpGet]
        [Route("Recommended")]
        public IActionResult GetRecommended()
        {
            // The GET version always asks for the first 20 recommendations and returns only Data,
            // while the POST version takes the caller's paging and returns the whole paged result.
            var res = _contactsService
                .GetRecommended(new RecommendationRequest(new QueryPaging
                {
                    Offset = 0,
                    PageSize = 20
                })
                {
                    OwnerId = CurrentUser.Id
                }).Data;
            return Ok(_contactAccessService.CheckPermissions(res, CurrentUser));
        }

        [HttpPost]
        [Route("Recommended")]
        public IActionResult GetRecommendedPages(QueryPaging request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var result = _contactsService.GetRecommended(new RecommendationRequest(request)
            {
                OwnerId = CurrentUser.Id
            });
            return Ok(_contactAccessService.CheckPermissions(result, CurrentUser));
        }

        [HttpGet]
        [Route("RemoveRecommended")]
        public void RemoveRecommended(long id)
        {
            // The recommendation is removed only from the caller's own list, since the owner is
            // always the current user.
            var owner = CurrentUser.Id;
            _contactsService.RemoveRecommended(id, owner);
        }

        [HttpPost]
        [Route("updateprofile")]
        public IActionResult UpdateProfile([FromBody] UpdateContactListRequest request)
        {
            // The caller's current access token is forwarded with the request, and the manager's
            // result is returned as it is.
            return Ok(_registrationManager.UpdateContactList(request, CurrentIdentity.AccessToken.Token));
        }

        [HttpPost]
        [Route("UpdateContacts")]
        public IActionResult UpdateContacts([FromBody] List<ChatContactEntity> request)
        {
            return Ok();
        }
    }

    /// <summary>
    /// The body for InviteContacts; GroupUid is copied into the message as it is, even when it is
    /// null.
    /// </summary>
    public sealed class InviteContactsRequest
    {
        public List<long> Ids { get; set; }
        public string GroupUid { get; set; }
    }
}
