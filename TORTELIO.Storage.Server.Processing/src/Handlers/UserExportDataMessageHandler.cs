/*
 * Imports users from an external source into the local store. Each item is looked up by its
 * external id, a new user is created with a hashed password and copied directories when none
 * exists, the given role is added, and the user and root directories are written back onto the
 * item. The customer id for new users comes from settings once, at construction. Because the
 * results are stored on the items themselves, whoever holds the same list sees them after Handle
 * returns.
 */
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Helpers;
using System.Collections.Generic;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using System;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using Bralanor.Msa.Common.Services.MessageHandling.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Services.ExportUsers;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
	/// <summary>
	/// Payload for a batch import. Each UserExportData item is both input and, after handling, the
	/// place where the resulting user and root directories are stored.
	/// </summary>
	public sealed class UserExportDataMessage
	{
		public List<UserExportData> Items { get; set; }
	}

	public sealed class UserExportDataMessageHandler : IMessageHandler<UserExportDataMessage>
	{
		private readonly ISettings _settings;
		private readonly IDirectoryService _directoryService;
		private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
		private readonly IPasswordService _passwordService;
		private readonly IRoleRepository _roleRepository;
		private readonly IUserService _userService;
		private readonly IUserRepository _userRepository;
		private readonly ILogger _logger;
		private int _customerId;

		public UserExportDataMessageHandler(
			IUserService userService,
			IUserRepository userRepository,
			ISettings settings,
			ILoggerFactory loggerFactory,
			IDocumentDirectoryRepository documentDirectoryRepository,
			IPasswordService passwordService,
			IRoleRepository roleRepository,
            IDirectoryService directoryService
		)
		{
			_settings = settings;
			_documentDirectoryRepository = documentDirectoryRepository;
			_passwordService = passwordService;
			_roleRepository = roleRepository;
            _directoryService = directoryService;
			_logger = loggerFactory.CreateLogger<UserExportDataMessageHandler>();
			// The customer attribute is read when the handler is built and defaults to 1. Every
			// user created by this handler gets that customer id.
			_customerId = MessageHandlerSettingsHelper.GetAttIntValue(_settings, "customer", 1);
			_userService = userService;
			_userRepository = userRepository;
		}
        

		public void Handle(UserExportDataMessage message)
		{
			// An empty Items list logs a count of 0 and creates nothing.
			_logger.LogInformation($"Receive export message {message.Items.Count}");
			ExportUsers(message.Items);
		}

		private void ExportUsers(List<UserExportData> users)
		{
            foreach (var item in users)
            {
				_logger.LogInformation("start Exported " + item.ExternalId);
                var externalId = item.ExternalId;
                var email = item.Email;
                // The user's login falls back from Login to Email to Phone. The contact's Login is
                // always the email.
                var login = item.Login ?? item.Email ?? item.Phone;
                var contact = new Contact { Email = email , ExternalId = externalId, FirstName = item.Firstname, Surname = item.Lastname, Login=email };
                // Existing users are matched only by ExternalId. A match is neither updated nor
                // given a new password, but it still gets the role and directory steps below.
                var dbUser = _userRepository.GetExternalId(externalId);

                if (dbUser == null)
                {
                    // Without a supplied password a random GUID string is hashed instead. The
                    // external id is passed to the hash call along with the password.
                    var pwd = Guid.NewGuid().ToString();
                    if (!string.IsNullOrEmpty(item.Password))
                    {
                        pwd = item.Password;
                    }
                    var hash = _passwordService.GetHash(pwd, externalId);
                    dbUser = new User
                    {
                        Contact = contact,
                        Email = item.Email,
                        Login = login,
                        Name = contact.GetFullName(),
                        Type = Contracts.Chat.V2.Users.UserType.Person,
                        PasswordHash = hash,
                        CustomerId = _customerId,
                        Status = UserStatus.Confirmed
                    };
                    _userService.SaveUsers(dbUser);
                    
                    // Directories are copied for this customer only when the user was newly
                    // created here, and only after SaveUsers, using dbUser.Id.
                    _documentDirectoryRepository.Copy(dbUser.Id, _customerId);
					_logger.LogInformation("user Exported " + dbUser.Login);
                }
				else
				{
					_logger.LogInformation("Already exists " + dbUser.Login);
				}
                // The role is added for new and existing users alike whenever the item carries
                // one.
                if (item.Role != null)
                {
                    _roleRepository.AddUserRole(dbUser.Id, item.Role.Id);
                }

				// The root directories and the user object are stored back on the input item, so
				// the message's own list carries the results.
				var rootDirectoryList = _directoryService.GetRootDirectories(dbUser, false);
				
				item.RootDictionary = rootDirectoryList;
				item.User = dbUser;
            }
        }
	}
}
