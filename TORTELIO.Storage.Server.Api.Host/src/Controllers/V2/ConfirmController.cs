/*
 * Handles confirmation links and confirmation actions. The GET endpoints pass a code to the user
 * manager and mostly return the HTML it produces. Email confirmation also gets the server URL,
 * which comes from message settings with the request host as the fallback. One authorized POST
 * applies a user's answer to a profile update taken from a contact. Another resends email
 * confirmations for a list of users. Each check in that resend path aborts the whole batch with an
 * ApiException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Api.Host.Models.Email;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Consts;
using Microsoft.AspNetCore.WebUtilities;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
	[Route("api/v2/Confirm")]
	public class ConfirmController : BaseController
	{
		private readonly IChatUserManager _userManager;
		private readonly IMessageSettingsService _messageSettingsService;
		private readonly ILogger _logger;
		private readonly IEmailNotifyService _emailNotifyService;
		private readonly IUserService _userService;
		private readonly ICustomersService _customersService;

		public ConfirmController(IChatUserManager userManager, IMessageSettingsService messageSettingsService,
			ILoggerFactory loggerFactory, IEmailNotifyService emailNotifyService, IUserService userService, ICustomersService customersService)
		{
			_userManager = userManager;
			_messageSettingsService = messageSettingsService;
			_logger = loggerFactory.CreateLogger<ConfirmController>();
			_emailNotifyService = emailNotifyService;
			_userService = userService;
			_customersService = customersService;
		}

		[HttpGet]
		[Route("Email")]
		public IActionResult Email(string code)
		{
			// The outcome is shown in the page body that ConfirmEmail builds, because the status
			// here is 200 whatever the result.
			return new ContentResult {
				Content = _userManager.ConfirmEmail(code, GetServerUrl()),
				ContentType = "text/html",
				StatusCode = 200
			};
		}

		[HttpGet]
		[Route("EmailByForm")]
		public IActionResult EmailByForm(string code)
		{
			// Unlike Email, this variant reports the outcome through the status code: Ok when the
			// user manager accepts the code, and BadRequest otherwise.
			var check = _userManager.ConfirmEmailByForm(code, GetServerUrl());
			if (check)
				return Ok();
			else
				return BadRequest();
		}

		private string GetServerUrl()
		{
			// Prefers the ApiUrl message setting. The current request's host, rendered as
			// host[:port] by ToUriComponent, is passed as the default value.
			return _messageSettingsService.GetDefault(MessageKeys.ApiUrl, Request.Host.ToUriComponent());
		}

		[HttpGet]
		[Route("UndoChangeEmail")]
		public IActionResult UndoChangeEmail(string code)
		{
			return new ContentResult {
				Content = _userManager.UndoChangeEmail(code),
				ContentType = "text/html",
				StatusCode = 200
			};
		}

		[HttpGet]
		[Route("Password")]
		public IActionResult Password(string code)
		{
			return new ContentResult
			{
				Content = _userManager.ConfirmPassword(code),
				ContentType = "text/html",
				StatusCode = 200
			};
		}

		[HttpPost]
		[Authorize]
		[Route("confirm")]
		public IActionResult ConfirmChange([FromBody] ConfirmChangeRequest request)
		{
			// A missing body, an empty Type, or a Type that names no ConfirmRequestKeyEnum member
			// (matched case-insensitively) all end in a generic exception. Numeric strings such as
			// "5" still parse, even to undefined values.
			if (string.IsNullOrEmpty(request?.Type) || !Enum.TryParse(request.Type, true, out ConfirmRequestKeyEnum confirmKey))
			{
				throw new Exception("Request data is empty");
			}

			// Only UpdateUserProfileFromContact does any work. Any other parsed key falls through
			// to Ok, and HashKey is not read.
			if (confirmKey == ConfirmRequestKeyEnum.UpdateUserProfileFromContact)
			{
				_userManager.ConfirmUpdateUserProfileFromContact(CurrentUser.Id, request.Approve);
			}

			return Ok();
		}

		[HttpPost]
		[Authorize]
		[Route("emailconfirm")]
		public IActionResult EmailConfirm([FromBody] long[] userIds)
		{
			// An empty id list is rejected before any lookup is made.
			if (!userIds.FastAny())
				return BadRequest("Don't set users");

			// Non-admins may only target themselves. For user 7, [7,7] passes, but [7,8] gets 406.
			if (!CurrentUser.IsAdmin() && !userIds.All(x => x == CurrentUser.Id))
				return StatusCode(406);

			var response = new CustomerSendEmailResponse {
				NotConfiguredCustomers = new List<Contracts.Entities.CatalogValue>(0),
				NotSendedFor = new List<Contracts.Entities.CatalogValue>(0)
			};
			var notConfiguredCustomers = new List<Contracts.Models.Customer>();

			var users = _userService.GetByIds(userIds.ToList(), false);
            // Used later to put a user's full name on any failed send.
            var usersDictionary = users.ToDictionary(x => x.Id);
			var usersWithEmails = users.Where(x => !string.IsNullOrEmpty(x.Email)).ToList();
			// The comparison is against the requested array length, so an id that returns no user
			// also fails here as DontHaveEmail.
			if (userIds.Length != usersWithEmails.Count)
				throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.EmailErrors.DontHaveEmail, "DontHaveEmail");
			
			// An already-confirmed user aborts the whole batch instead of being skipped.
			usersWithEmails = usersWithEmails.Where(x => !x.Contact.IsConfirmed).ToList();
			if (userIds.Length != usersWithEmails.Count)
				throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.EmailErrors.EmailAlreadyActivated, "EmailAlreadyActivated");

			// Email settings are checked once per customer rather than once per user. Every
			// unconfigured customer is collected before the single throw.
			foreach (var usersGrouped in usersWithEmails.GroupBy(x => x.CustomerId))
			{
				var customerId = usersGrouped.Key;
				if (!_emailNotifyService.HasEmailSettings(customerId))
				{
					notConfiguredCustomers.Add(_customersService.Get(customerId));
				}
			}
			if (notConfiguredCustomers.FastAny())
				throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.EmailErrors.NotConfiguredCustomersEmail, "NotConfiguredCustomersEmail");

			// Sending starts only after all checks pass. A failed resend is recorded and the loop
			// continues, so every user is attempted.
			foreach (var userWithEmail in usersWithEmails)
			{
				var sendResult = _emailNotifyService.ReSendEmailConfirmation(userWithEmail.Id);
				if (!sendResult)
				{
					response.NotSendedFor.Add(new Contracts.Entities.CatalogValue { Id = userWithEmail.Id, Name = usersDictionary[userWithEmail.Id].Contact.FullName});
				}
			}

			// Any failure turns the call into an ApiException after all attempts are made. Emails
			// already sent are not undone.
			if(response.NotSendedFor.FastAny())
				throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.EmailErrors.NotSendEmail, "NotSendEmail");

			// Reached only when every resend succeeded, so both lists in the response are empty.
			return Ok(response);
		}
	}

	/// <summary>
	/// Объект запроса на подтверждение
	/// </summary>
	public sealed class ConfirmChangeRequest
	{
		/// <summary>
		/// Тип запроса из перечисления ConfirmRequestKeyEnum
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Хешкод сообщения(ответ предыдущей отправки)
		/// </summary>
		public string HashKey { get; set; }

		/// <summary>
		/// Подтвердить
		/// </summary>
		public bool Approve { get; set; }
	}
}
