/*
 * Turns a batch of users into ExportUser records and sends them all as a single
 * ExportUserDeliveredMessage to a configured endpoint. It first gathers every customer id used by
 * the users and their roles. It loads each of those customers once into a dictionary. It also
 * loads the exported-document entries for all user ids in one call, keyed by ToId. Each user's
 * record is then built from these lookups, plus its contact data, SIP number, avatar and manager.
 * Users whose roles arrive empty get their roles loaded from the role repository first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Helpers;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Export;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Processing.Handlers.Exports
{
    public sealed class ExportUserOtherSystemMessageHandler : IMessageHandler<ExportUserOtherSystemMessage>
    {
        private readonly ISettings _settings;
        private readonly ICustomersService _customersService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IAvatarManager _avatarManager;
        private readonly string _publicationEndpoint;
        private readonly IRoleRepository _roleRepository;
        private readonly ILogger _logger;
        private readonly IUserPositionsRepository _userPositionsRepository;
        private readonly IExportedDocumentRepository _exportedDocumentRepository;

        public ExportUserOtherSystemMessageHandler(ISettings settings, ICustomersService customersService,
            ISingleRmqBus singleRmqBus, IAvatarManager avatarManager,
            ILoggerFactory loggerFactory,
            IUserPositionsRepository userPositionsRepository, IExportedDocumentRepository exportedDocumentRepository, IRoleRepository roleRepository)
        {
            _settings = settings;
            _customersService = customersService;
            _singleRmqBus = singleRmqBus;
            _avatarManager = avatarManager;
            // Comes from the "publicationEndpoint" setting, or "Converted.User.OtherSystem" when
            // that setting is not given.
            _publicationEndpoint = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "publicationEndpoint", "Converted.User.OtherSystem");
            _logger = loggerFactory.CreateLogger<ExportUserOtherSystemMessageHandler>();
            _userPositionsRepository = userPositionsRepository;
            _exportedDocumentRepository = exportedDocumentRepository;
            _roleRepository = roleRepository;
        }

        public void Handle(ExportUserOtherSystemMessage message)
        {
            var relatedCustomers = new List<int>();
            // найти id всех клиентов связанных с пользователями
            foreach (var user in message.Items)
            {
                relatedCustomers.Add(user.CustomerId);

                if (user.Roles != null)
                {
                    foreach (var role in user.Roles)
                    {
                        // Roles with no CustomerId add no id here, and MapRole attaches no
                        // customer to them.
                        if (role.CustomerId != null) relatedCustomers.Add(role.CustomerId.Value);
                    }
                }
            }
            // Removes repeats, so ids [5, 5, 7] become [5, 7], and each customer is fetched only
            // once per batch.
            relatedCustomers = relatedCustomers.Distinct().ToList();
            // загрузить всех клиентов
            var dictCustomers = new Dictionary<int, Customer>(relatedCustomers.Count);
            foreach (var customerId in relatedCustomers.Distinct())
            {
                var customer = _customersService.Get(customerId);
                // Customers the service does not return are left out of the dictionary. Users and
                // roles that point to them get no Customer.
                if (customer != null) dictCustomers[customerId] = customer;
            }
            // обогатить клиентов
            var r814Ids = message.Items.Select(x => x.Id).ToList();
            // All user ids are fetched in one call instead of one call per user.
            var r814s = _exportedDocumentRepository.GetUsers(r814Ids.Distinct().ToList());
            var r814Dict = new Dictionary<long, ExportedUser>(r814s.Count);
            foreach (var r in r814s)
            {
                // Keyed by ToId, which is matched against user.Id below. A repeated ToId keeps the
                // last entry.
                r814Dict[r.ToId] = r;
            }
            var users = new List<ExportUser>(message.Items.Count);
            foreach (var user in message.Items)
            {
                ExportCustomer exportCustomer = null;
                if (dictCustomers.ContainsKey(user.CustomerId))
                {
                    exportCustomer = MapCustomer(dictCustomers[user.CustomerId]);
                }
                // Empty or null roles are replaced from the repository, using a User that carries
                // only Id and CustomerId.
                if (!user.Roles.FastAny())
                {
                    user.Roles = _roleRepository.GetByUser(new User()
                    {
                        Id = user.Id,
                        CustomerId = user.CustomerId,
                    }).ToList();
                }

                // A blank contact Json skips deserialisation, which leaves SipNumber null.
                ContactAdditional contactAdditional = !String.IsNullOrWhiteSpace(user.Contact.Json) ?
                    JsonConvert.DeserializeObject<ContactAdditional>(user.Contact.Json)
                    :
                    null;

                var u = new ExportUser()
                {
                    AdditionalNumber = user.Contact.PhoneNumber,
                    Address = user.Contact.Address,
                    BirthDate = user.Contact.BirthDate,
                    Customer = exportCustomer,
                    DateOfCreate = user.DateOfCreate,
                    Email = user.Email ?? user.Contact.Email,
                    ExternalId = user.Contact.ExternalId,
                    FirstName = user.Contact.FirstName,
                    Gender = user.Gender,
                    Id = user.Id,
                    Name = user.Name,
                    Status = user.Status,
                    IsConfirmed = user.Contact.IsConfirmed,
                    Login = user.Login,
                    MiddleName = user.Contact.MiddleName,
                    Surname = user.Contact.Surname,
                    PhoneNumber = user.Contact.PhoneNumber,
                    Roles = user.Roles?.Select(x => MapRole(x, dictCustomers)).ToList(),
                    SipNumber = contactAdditional?.TeamNumber
                };

                if (r814Dict.ContainsKey(user.Id))
                {
                    var r814 = r814Dict[user.Id];
                    // UserId takes FromId, the entry's counterpart to the ToId that matched this
                    // user.
                    u.Cs2019 = new ExportCustomerCs2019()
                    {
                        UserId = r814.FromId,
                        TenantId = r814.TenantId
                    };
                }

                // The record is added before the avatar and manager are set. Because the list
                // holds a reference, those later assignments still reach the sent message.
                users.Add(u);

                // Written as "== true", so only a true value loads an avatar.
                if (user.HasAvatar == true)
                {
                    var ava = _avatarManager.GetAvatar(user.Id, AvatarType.Full, 0);
                    if (ava?.Stream != null)
                    {
                        using (ava?.Stream)
                        {
                            // The buffer is sized to the whole stream, so the full-size avatar is
                            // read and base64-encoded in one piece.
                            var temp = new byte[ava.Stream.Length];
                            ava.Stream.Read(temp, 0, temp.Length);
                            u.AvatarBase64 = Convert.ToBase64String(temp);
                        }
                    }
                }

                // Only the first position entry is used. A manager is set only when that entry has
                // non-blank Position text and a ParentUserId.
                var position = _userPositionsRepository.GetByUser(user.Id).FirstOrDefault();
                if (position != null && !string.IsNullOrWhiteSpace(position.Position))
                {
                    if (position.ParentUserId != null)
                    {
                        u.Manager = new ExportManager()
                        {
                            Position = position.Position,
                            ManagerId = position.ParentUserId
                        };
                    }
                }

                _logger.LogInformation($"Export User {user.Id} {user.Login} {user.Email} to commands");
            }

            // One message is sent for the whole batch, after every user has been mapped.
            _singleRmqBus.Send(_publicationEndpoint, new ExportUserDeliveredMessage()
            {
                Items = users
            }, false);


        }

        /// <summary>
        /// Copies the role's own fields. A customer is attached only when the role has a CustomerId
        /// and that customer was loaded into the dictionary.
        /// </summary>
        private static ExportRole MapRole(Role x, Dictionary<int, Customer> customers)
        {
            var exportRole = new ExportRole()
            {
                Id = x.Id,
                Name = x.Name,
                Type = x.Type,
                OwnerId = x.OwnerId,
                ParentId = x.ParentId
            };
            if (x.CustomerId != null)
                if (customers.ContainsKey(x.CustomerId.Value))
                {
                    exportRole.Customer = MapCustomer(customers[x.CustomerId.Value]);
                }
            return exportRole;
        }
        /// <summary>
        /// Copies only the five basic customer fields. Unlike the customer export handler, it never
        /// sets Cs2019.
        /// </summary>
        private static ExportCustomer MapCustomer(Customer dictCustomer)
        {
            return new ExportCustomer()
            {
                Company = dictCustomer.Company,
                Id = dictCustomer.Id,
                ParentId = dictCustomer.ParentId,
                Title = dictCustomer.Title,
                Status = dictCustomer.Status,
            };
        }
    }
}
