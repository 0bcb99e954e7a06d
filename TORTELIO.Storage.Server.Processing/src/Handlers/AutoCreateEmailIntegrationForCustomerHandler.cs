/*
 * Links mailboxes for the users of a customer. It loads the customer's mail server configurations,
 * stops early when there are none, then walks the customer's users one by one. For each user with
 * an email and no linked mailbox yet, it picks a server by domain and checks the mailbox through
 * the integration service. It then either resets the mailbox password and records it, skips the
 * user, or saves a new link. Each user is handled inside its own try block, so one failure is
 * logged and the loop goes on.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Processing.Handlers
{
    /// <summary>
    /// Обработка только в фоне
    /// </summary>
    public sealed class AutoCreateEmailIntegrationForCustomerHandler : IMessageHandler<AutoCreateEmailIntegrationForCustomer>
    {
        readonly IEmailService _emailService;
        readonly IEmailServerIntegrationService _emailServerIntegrationService;
        readonly IUserRepository _userRepository;
        readonly IEmailServerRepository _emailServerRepository;
        readonly ILogger _logger;

        public AutoCreateEmailIntegrationForCustomerHandler (ILoggerFactory loggerFactory,
            IEmailService emailService,
            IEmailServerIntegrationService emailServerIntegrationService,
            IUserRepository userRepository,
            IEmailServerRepository emailServerRepository)
        {
            _emailService = emailService;
            _emailServerIntegrationService = emailServerIntegrationService;
            _userRepository = userRepository;
            _emailServerRepository = emailServerRepository;
            _logger = loggerFactory.CreateLogger<AutoCreateEmailIntegrationForCustomerHandler> ();
        }

        public void Handle (AutoCreateEmailIntegrationForCustomer message)
        {
            // The configurations are loaded once and reused for every user; an empty result ends
            // the handler with only an info log.
            var serversForCustomer = _emailServerRepository.GetServer (message.CustomerId);
            if (!serversForCustomer.Any ()) {
                _logger.LogInformation (string.Format ("Not found any server configuration for customer {0}", message.CustomerId));
                return;
            }
            _logger.LogInformation (string.Format ("Start link emails for customer {0}", message.CustomerId));
            // The repository takes a list of customer ids; here it gets just the one from the
            // message.
            var users = _userRepository.GetUsersByCustomers (new System.Collections.Generic.List<int> { message.CustomerId });
            foreach (var item in users) {
                // A fresh random password per user: the hex of 16 cryptographically random bytes,
                // plus a fixed suffix that adds an upper-case letter, a digit and a symbol.
                // That gives 36 characters in all.
                var bytes = new byte[16];
                using (var rng = RandomNumberGenerator.Create ()) {
                    rng.GetBytes (bytes);
                }
                var str = BitConverter.ToString (bytes).Replace ("-", "").ToLowerInvariant ();
                var password = str + "Fa1@";
                try {
                    // The user is fetched again by id; a missing user, or one whose email is null
                    // or empty, is skipped without a log.
                    var user = _userRepository.Get (item.Id);
                    if (string.IsNullOrEmpty (user?.Email)) {
                        continue;
                    }
                    // Any mailbox already linked to the user makes the handler skip them with a
                    // warning, so running the message twice does not link the user twice.
                    var existsEmail = _emailService.GetUserEmails (user, false).Any();
                    if (existsEmail) {
                        _logger.LogWarning ("Already linked " + user.Email);
                        continue;
                    }

                    _logger.LogInformation (string.Format ("Try to set email password user: {0}; {1}", user.Id, user.Email));

                    var userEmail = new UserEmail ();
                    // The first configuration whose Domains string occurs anywhere in the email is
                    // used; this is a plain substring test, so the order of the configurations
                    // decides between overlapping matches.
                    var server = serversForCustomer.FirstOrDefault (x => user.Email.Contains (x.Domains));
                    // Without a matching server, or without SSH integration set up on it, nothing
                    // is created and the else branch only logs a warning.
                    if (server != null && _emailServerIntegrationService.IsSshIntegrationSetup (server)) {
                        userEmail.Password = password;
                        userEmail.Email = user.Email;
                        userEmail.UserId = user.Id;
                        userEmail.EmailServer = server;
                        // The filled-in UserEmail, carrying the generated password, is what both
                        // the existence check and the later save receive.
                        var emailExists = _emailServerIntegrationService.CheckEmailExists (userEmail);
                        switch (emailExists) {
                            //нужно назначить новый пароль
                            case EmailExistsStatus.ExistsButDbNotFound:
                                // When the mailbox is on the server but has no database record,
                                // its password is replaced by the generated one before SaveExists
                                // records it, so the saved password is the one just set.
                                _emailServerIntegrationService.ChangePassword (user.Email, password, userEmail);
                                _logger.LogWarning ("Already exists " + user.Email);
                                _emailService.SaveExists (userEmail, user);
                                continue;
                            case EmailExistsStatus.WrongData:
                                _logger.LogWarning ("Invalid data " + user.Email);
                                //невалидные данные
                                continue;
                            // Any other status goes to Save with the flag set to true, followed by
                            // a success log.
                            default:
                                _emailService.Save (userEmail, user, true);
                                _logger.LogInformation (string.Format ("Success linked email password user: {0}; {1}", user.Id, user.Email));
                                break;
                        }
                    } else {
                        _logger.LogWarning ("Server not found for domain or does not exists integration " + user.Email);
                    }
                } catch (Exception ex) {
                    // Errors are logged with the id from the user list and are not rethrown.
                    _logger.LogError (ex, string.Format ("{0}; {1}", item.Id, ex.Message));
                }
            }
        }
    }
}
