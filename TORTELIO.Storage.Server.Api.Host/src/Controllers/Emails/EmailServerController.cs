/*
 * Serves the HTTP API for a customer's email servers. It lists, saves and deletes server records,
 * reports relay-capable domains, and sends an admin-written message to chosen users. Each action
 * checks the caller's rights through the customers service, either admin rights over the target
 * customer or, for sending, a global admin check. Integration settings are stored as a JSON string
 * on the record and travel as a typed Integration object: reads turn the string into the object,
 * and saves do the reverse. SSH secrets unpacked here are blanked before responding, with
 * HasKey/HasPassword flags in their place, and a save that sends blank secrets keeps the stored
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Models.Email;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using EmailMessage = TORTELIO.Storage.Server.Contracts.Entities.Email.EmailMessage;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Services.Emails;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Emails
{
    /// <summary>
    /// Every action needs an authenticated caller; finer rights are checked per action against the
    /// customer the data belongs to.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class EmailServerController : BaseController
    {
        private readonly IEmailServerRepository _emailServerRepository;
        private readonly ICustomersService _customersService;
        private readonly IUserService _userService;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IEmailService _emailService;
        private readonly ILogger _logger;
        private readonly IEmailDomainsService _emailDomainsService;
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;

        public EmailServerController(
            IEmailServerRepository emailServerRepository,
            ICustomersService customersService,
            IUserService userService,
            ICustomerSettingsService customerSettingsService,
            IEmailService emailService,
            ILoggerFactory loggerFactory,
            IEmailDomainsService emailDomainsService,
            IEmailServerIntegrationService emailServerIntegrationService)
        {
            _emailServerRepository = emailServerRepository;
            _customersService = customersService;
            _userService = userService;
            _customerSettingsService = customerSettingsService;
            _emailService = emailService;
            _emailDomainsService = emailDomainsService;
            _emailServerIntegrationService = emailServerIntegrationService;
            // The logger is created from the injected factory with this controller's type as its
            // category.
            _logger = loggerFactory.CreateLogger<EmailServerController>();
        }

        /// <summary>
        /// Lists the email servers of one customer, defaulting to the caller's own customer when
        /// customerId is absent, and refuses a non-admin who asks for another customer. Example: a
        /// non-admin of customer 5 asking for customerId=7 gets BadRequest, while customerId=5 or
        /// no customerId returns customer 5's servers.
        /// </summary>
        [HttpGet]
        [Route("")]
        public IActionResult Get([FromQuery] int? customerId = null, bool? onlyIntergrated = false)
        {
            var customerIdV = customerId ?? CurrentUser.CustomerId;

            // Admin rights are checked against the resolved customer, and the result decides both
            // access and whether integration details are unpacked below.
            var isAdmin = _customersService.IsAdmin(CurrentUser.Roles, customerIdV);
            if (!isAdmin && customerId.HasValue && CurrentUser.CustomerId != customerId.Value)
                return BadRequest("Customer email servers can see admin");

            var result = _customersService
                .GetServer(customerIdV);

            // The parameter is nullable, and only an explicit true drops servers that have no
            // integration JSON.
            if(onlyIntergrated.HasValue && onlyIntergrated.Value) {
                result = result.Where(x => !string.IsNullOrEmpty(x.Json)).ToList();
            }

            // Clear integration json from response
            result.ForEach(x => {
                if (x is not null && !string.IsNullOrEmpty(x?.Json))
                {
                    // Only admins get Integration rebuilt from the JSON; for everyone else the
                    // JSON is simply cleared below.
                    if (isAdmin)
                    {
                        x.Integration = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(x.Json);
                        if (x.Integration?.Ssh is null)
                        {
                            // if is admin but ssh integration is not found, set this to null also
                            x.Integration = null;
                            return;
                        }

                        // avoid client call secure values
                        var sshClenUp = x.Integration.Ssh;
                        // The flags are computed before blanking, so the client learns that a
                        // secret exists without seeing it; Save treats these blank fields as
                        // unchanged.
                        sshClenUp.HasKey = !string.IsNullOrWhiteSpace(sshClenUp.PrivateKeyBase64);
                        sshClenUp.PrivateKeyBase64 = string.Empty;
                        sshClenUp.HasPassword = !string.IsNullOrWhiteSpace(sshClenUp.Password);
                        sshClenUp.Password = string.Empty;
                    }
                }

                // remove from json not security stuff
                if (x is not null)
                    x.Json = null;
            });

            // Order By 
            result = result.OrderBy(x => x.Id).ToList();

            return Ok(result);
        }
        /// <summary>
        /// Creates or updates a server record. The caller must be admin of item.CustomerId, and
        /// that customer must exist. Moving an existing server to another customer also needs admin
        /// rights over the customer that currently owns it.
        /// </summary>
        [HttpPost]
        [Route("Save")]
        public IActionResult Save([FromBody] EmailServer item)
        {
            if (item == null)
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.EmptyParameter, "Request can not be null");

            if (_customersService.IsAdmin(CurrentUser.Roles, item.CustomerId))
            {
                var customer = _customersService.Get(item.CustomerId);
                if (customer == null)
                    throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.GeneralErrors.CustomerIsNotExists, "CustomerIsNotExists");

                if (item.Id > 0)
                {
                    var stored = _emailServerRepository.Get(item.Id);
                    if (stored != null && stored.CustomerId != item.CustomerId
                        && !_customersService.IsAdmin(CurrentUser.Roles, stored.CustomerId))
                        throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.GeneralErrors.NoRights, "Only admin can add or change emailserver");
                }

                // Blank SSH secrets are taken from the stored JSON. Example: a client that
                // received Password "" from Get and sends it back keeps the stored password, while
                // sending "new" replaces it. The integration object is then serialized into Json,
                // which is what the repository stores.
                if (item.Integration is not null)
                {
                    // if client is not change private key or password for ssh integration, restore them from previous changes
                    if (item.Id > 0)
                    {
                        // A missing record or empty stored Json leaves nothing to restore, so the
                        // client's values are kept as sent.
                        var fromDatabase = _emailServerRepository.Get(item.Id);
                        var updated = string.IsNullOrEmpty(fromDatabase?.Json) ? null : JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(fromDatabase.Json);
                        if (updated?.Ssh is not null)
                        {
                            if (string.IsNullOrWhiteSpace(item.Integration.Ssh.PrivateKeyBase64))
                                item.Integration.Ssh.PrivateKeyBase64 = updated.Ssh.PrivateKeyBase64;
                            if (string.IsNullOrWhiteSpace(item.Integration.Ssh.Password))
                                item.Integration.Ssh.Password = updated.Ssh.Password;
                        }
                    }

                    item.Json = JsonConvert.SerializeObject(item.Integration);
                }

                var newItem = _emailServerRepository.Save(item);
                // The returned record is shaped for the client: Json is dropped and the SSH
                // secrets are blanked, keeping HasKey as the client sent it.
                newItem.Json = null;

                if (newItem.Integration?.Ssh is not null)
                {
                    // this change only for client view
                    newItem.Integration.Ssh.HasKey = item.Integration.Ssh.HasKey;
                    newItem.Integration.Ssh.PrivateKeyBase64 = string.Empty;
                    newItem.Integration.Ssh.Password = string.Empty;
                }
                
                return Ok(newItem);
            }


            // Reached when the caller is not admin of item.CustomerId.
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.GeneralErrors.NoRights, "Only admin can add or change emailserver");

        }

        /// <summary>
        /// Deletes one server by id. An unknown id gets BadRequest before any rights check;
        /// otherwise the caller must be admin of the customer that owns the server.
        /// </summary>
        [HttpDelete]
        [Route("")]
        public IActionResult DeleteServer([FromQuery] long id)
        {
            var emailServer = _emailServerRepository.Get(id);
            if (emailServer == null)
                return BadRequest(string.Format("Server {0} not founded", id));

            if (_customersService.IsAdmin(CurrentUser.Roles, emailServer.CustomerId))
            {

                _emailServerRepository.Delete(id);
                return Ok();
            }

            return BadRequest("Only admin can add or change emailserver");

        }

        /// <summary>
        /// Sends one message to a list of users and is open only to global admins; others get
        /// status 406. It works in two passes. First, every recipient's customer must have a usable
        /// SMTP sender. Only if all of them do are messages sent, one per customer.
        /// </summary>
        [HttpPost]
        [Route("Send")]
        public IActionResult Send([FromBody] CustomerSendEmailMesssage message)
        {
            if (message == null)
                return BadRequest("Request can not be null");

            if (!CurrentUser.IsAdmin())
                return StatusCode(406);

            var response = new CustomerSendEmailResponse
            {
                NotConfiguredCustomers = new List<CatalogValue>(),
                NotSendedFor = new List<CatalogValue>()
            };

            var notReadyForSendCustomers = new List<Customer>();
            var customerSmtpEmail = new Dictionary<int, User>();
            var users = _userService.GetByIds(message.UserIds);

            var usersOrganizations = users.ToDictionary(x => x.Id);

            var emailUsers = users.Where(x => !string.IsNullOrEmpty(x.Email)).ToList();
            // Every requested id must yield a user with an email address. Example: UserIds [1,2,3]
            // where user 3 has no email gives 2 != 3, and the whole request fails with
            // DontHaveEmail.
            if(message.UserIds.Count != emailUsers.Count)
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.EmailErrors.DontHaveEmail, "DontHaveEmail");
            }
            // Recipients are grouped by customer because each customer sends through its own SMTP
            // sender. Example: users 1 and 2 of customer 10 and user 3 of customer 20 give two
            // groups and, later, two sends.
            var groupetedUsers = users.Where(x => !string.IsNullOrEmpty(x.Email))
                                      .GroupBy(x => x.CustomerId).ToDictionary(x => x.Key);
            foreach (var group in groupetedUsers)
            {
                var customerSettings = _customerSettingsService.Get(group.Key);
                var smtpSettings = customerSettings.Smtp;
                // Null propagation sends a missing Smtp section and a missing EmailId alike to the
                // else branch. The sender is the user who owns the configured email record; if
                // that record or that user is missing, the customer counts as not ready.
                if (smtpSettings?.EmailId != default)
                {
                    var fromEmail = _emailService.GetEmail(customerSettings.Smtp.EmailId.Value);
                    if (fromEmail == default)
                    {
                        notReadyForSendCustomers.Add(_customersService.Get(group.Key));
                        continue;
                    }

                    var emailUser = _userService.GetByIds(new List<long>() { fromEmail.UserId })
                                                                .FirstOrDefault();
                    if (emailUser == default)
                        notReadyForSendCustomers.Add(_customersService.Get(group.Key));
                    else
                        customerSmtpEmail.Add(group.Key, emailUser);
                }
                else
                {
                    notReadyForSendCustomers.Add(_customersService.Get(group.Key));
                }
            }

            // A single unready customer aborts the request before any mail is sent.
            if (notReadyForSendCustomers.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.EmailErrors.NotConfiguredCustomersEmail, "NotConfiguredCustomersEmail");
            }

            // Each group becomes one message whose To list holds all of that customer's
            // recipients. The readiness pass has put an entry in customerSmtpEmail for every key
            // reached here.
            foreach (var item in groupetedUsers)
            {
                var mailmessage = new EmailMessage
                {
                    Subject = message.Subject,
                    Body = message.Body,
                    To = item.Value.Select(x => x.Email).ToList()
                };
                // A failed send is logged and its recipients are recorded, and the loop goes on
                // with the next customer; groups already sent are not undone.
                try
                {
                    _emailService.SendSmtp(mailmessage, customerSmtpEmail[item.Key]);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Send email message error for {string.Join(",", item.Value.Select(x => x.Email))}");
                    response.NotSendedFor.AddRange(item.Value.Select(x => new CatalogValue
                    {
                        Id = x.Id,
                        Name = x.Contact.FullName
                    }));
                }
            }

            // Any failed group turns the whole call into a NotSendEmail error, even when other
            // groups were delivered.
            if (response.NotSendedFor.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, ErrorCodes.EmailErrors.NotSendEmail, "NotSendEmail");
            }
            return Ok(response);
        }


        /// <summary>
        /// Returns the domains tied to a customer's SSH-integrated servers, for admins of that
        /// customer only. For each such server it adds the comma-separated names in its Domains
        /// field, trimmed and with empty entries skipped. It also adds every assigned email domain
        /// whose DNS records all succeeded. Example: Domains "a.com, b.com," yields "a.com" and
        /// "b.com".
        /// </summary>
        [HttpGet]
        [Route("domains")]
        public IActionResult Get([FromQuery] int customerId)
        {
            // act only for admin
            var isAdmin = _customersService.IsAdmin(CurrentUser.Roles, customerId);
            if (!isAdmin)
                throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCodes.GeneralErrors.NoRights);

            // The list starts empty, so a customer without qualifying servers gets an empty list
            // rather than null.
            var result = new DomainsResponse() { Domains = new List<DomainShortInfo>(0) };
            
            // List servers where can support relay domains like sending
            var servers = _customersService
                .GetServer(customerId)
                .Where(x => _emailServerIntegrationService.IsSshIntegrationSetup(x))
                .ToList();

            // collect all servers
            foreach (var server in servers)
            {
                // Collect denied domains - select all owned by this server domains
                result.Domains.AddRange(server.Domains
                    .Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => new DomainShortInfo { ServerId = server.Id, Domain = x.Trim() }));

                // collect out success assigned domains          
                var emailDomains = _emailDomainsService.GetEmailDomains(server.Id, customerId);
                // Domains with empty Json have no DNS result and are left out; when Records is
                // empty, All returns true and the domain is included.
                foreach (var item in emailDomains)
                {
                    if (!string.IsNullOrWhiteSpace(item.Json))
                    {
                        var dnsMap = JsonConvert.DeserializeObject<EmailDomainJson>(item.Json);

                        //check row state
                        if (dnsMap.Records.All(x => x.IsSuccess))
                            result.Domains.Add(new DomainShortInfo { ServerId = server.Id, Domain = item.Domain });
                    }
                }
            }
            
            return Ok(result);
        }
    }
}
