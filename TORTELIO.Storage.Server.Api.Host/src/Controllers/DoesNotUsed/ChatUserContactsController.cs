/*
 * Manages the current user's contacts. Bulk imports and single adds are not processed inline: each
 * is published as an ImportContactMessage through the RabbitMQ service with the caller's user id,
 * and the action returns true once publishing returns. Relation state changes go through
 * IUserRelationManager after the contact id and requested state pass validation against an
 * allow-list built in the constructor. Holds are written directly to the relations repository.
 * Example returns a filled-in ImportContactRequest that shows the shape of an import payload.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Entities;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Authorize]
	[Route ("api/v2/[controller]")]
	[Obsolete ("Delete", true)]
	public class ChatUserContactsController : BaseControllerV2Disabled
	{
		private readonly IRabbitMqService _rabbitMqService;
		private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
		private readonly IUserRepository _userRepository;

		private readonly IUserRelationManager _userRelationManager;

		/// <summary>
		/// Relation states a caller may request. UpdateRelationState rejects any defined state that
		/// is not in this list.
		/// </summary>
		private readonly List<ChatUserRelationState> _updateRelationStateApproveStates;

		public ChatUserContactsController (
			IRabbitMqService rabbitMqService,
			IChatUserRelationsRepository chatUserRelationsRepository,
			IUserRepository userRepository,
			IUserRelationManager userRelationManager)
		{
			_rabbitMqService = rabbitMqService;
			_chatUserRelationsRepository = chatUserRelationsRepository;
			_userRepository = userRepository;
			_userRelationManager = userRelationManager;

			_updateRelationStateApproveStates = new List<ChatUserRelationState> {
				ChatUserRelationState.Subscribed,
				ChatUserRelationState.Blocked,
				ChatUserRelationState.DontWantToBeDisturbed,
				ChatUserRelationState.DontWantToSubscribe,
				ChatUserRelationState.Deleted,
				ChatUserRelationState.Expired
			};
		}

		[Route ("Import")]
		[HttpPost]
		public IActionResult ImportContacts ([FromBody] ImportContactRequest request)
		{
			// Contacts are forwarded unchanged. The true result only confirms that the message was
			// published, not that any contact was imported.
			_rabbitMqService.Publish (new ImportContactMessage {
				Contacts = request.Contacts,
				UserId = CurrentUser.Id
			});

			return Ok (true);
		}

		[Route ("Add")]
		[HttpPost]
		public IActionResult Add ([FromBody] ImportContact request)
		{
			// A null body throws here instead of returning BadRequest, so the status the client
			// sees depends on the host's exception handling.
			if (request == null) {
				throw new Exception ("Empty data");
			}

			// A single contact is wrapped in a one-item list, so consumers handle it exactly like
			// a bulk import.
			_rabbitMqService.Publish (new ImportContactMessage {
				Contacts = new List<ImportContact> { request },
				UserId = CurrentUser.Id
			});

			return Ok (true);
		}

		[Route ("UpdateRelationState")]
		[HttpGet]
		public IActionResult UpdateRelationState (long contactId, int state)
		{
			var contact = _userRepository.GetByContactId (contactId);

			// The checks run in order: an unknown contact id fails first, then an integer that is
			// no enum member (both with AccessDeniedException), then a real member that is outside
			// the allow-list (InvalidOperationException).
			if (contact == null) {
				throw new AccessDeniedException ("ContactId");
			}

			if (!Enum.IsDefined (typeof (ChatUserRelationState), state)) {
				throw new AccessDeniedException ("state");
			}

			// For example, a state equal to Subscribed passes every check, while a defined member
			// that is missing from the list fails only at this step.
			if (!_updateRelationStateApproveStates.FastAny (x => (int) x == state)) {
				throw new InvalidOperationException ("state");
			}

			var relation = _userRelationManager.UpdateRelationState (new UpdateRelationStateRequest {
				Owner = CurrentUser,
				RelationContactId = contactId,
				State = (ChatUserRelationState) state
			});

			// The state reported back by the manager is returned as its integer value, not its
			// name.
			return Ok ((int) relation);
		}

		/// <summary>
		/// This overload shares the UpdateRelationState name with the GET action; the different
		/// route and verb keep them apart. Because it returns void, the client receives an empty
		/// 200.
		/// </summary>
		[Route ("HoldTo")]
		[HttpPost]
		public void UpdateRelationState ([FromBody] HoldContactRelaction data)
		{
			// A null HoldToUtc is passed to the repository as is.
			_chatUserRelationsRepository.Hold (CurrentUser.Id, data.ContactId, data.HoldToUtc);
		}

		[Route ("Example")]
		[HttpGet]
		public IActionResult Example ()
		{
			// Builds sample data only; nothing is saved or published.
			var contact = new ImportContact {
				Email = "Email@mail.example",
				ExternalId = "someExternalId",
				Name = "Иванов Иван",
				BirthDay = 1,
				BirthMounth = 12,
				Contacts = new List<ContactMetaInfo> {
					new ContactMetaInfo {
						Type = ContactTypeConsts.Email,
						Value = "email@mail.example"
					},
					new ContactMetaInfo {
						Type = ContactTypeConsts.Address,
						Value = "Moscow, 1905 street 5"
					},
					new ContactMetaInfo {
						Type = ContactTypeConsts.Phone,
						Value = "8-495-000-00-00"
					},
					new ContactMetaInfo {
						Type = ContactTypeConsts.MobilePhone,
						Value = "+7-910-000-00-00"
					},
					new ContactMetaInfo {
						Type = ContactTypeConsts.LocalPhone,
						Value = "12345"
					},
					new ContactMetaInfo {
						Type = ContactTypeConsts.WorkAddress,
						Value = "Moscow, Baumanskay street 6"
					}
				},
				Images = new List<ImageMetaInfo> {
					new ImageMetaInfo { Type = 0, Base64 = "=23223121==" }
				},
				Work = new WorkMetaInfo {
					Role = "Админ",
					Department = "IT",
					Position = "Admin",
					Company = "Big"
				}
			};

			return Ok (new ImportContactRequest { Contacts = new List<ImportContact> { contact } });
		}
	}

	public sealed class ImportContactRequest
	{
		public List<ImportContact> Contacts { get; set; }
	}

	/// <summary>
	/// Body of the HoldTo action; both values go straight to the repository's Hold call.
	/// </summary>
	public sealed class HoldContactRelaction
	{
		public long ContactId { get; set; }

		public DateTime? HoldToUtc { get; set; }
	}
}
