/*
 * Imports a customer with its roles and users as new records. The ids carried in the message are
 * reset to 0 before saving. The customer is added first, and its returned Id is stamped on every
 * role and user. Roles are saved next, and each new role is recorded under its incoming id. Users,
 * which still refer to roles by those incoming ids, are then linked to the new roles. Each user's
 * contact is saved before the user, so the user's ContactId can take the contact's new Id.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Processing.Handlers.Exports
{
    /// <summary>
    /// Ids in Users and Roles are the incoming ones. Users' Roles refer to entries in Roles by
    /// those ids.
    /// </summary>
    public sealed class ExportUsersFromSelfMessage
    {
        public List<User> Users { get; set; }

        public List<Role> Roles { get; set; }

        public Customer Customer { get; set; }
    }

    public sealed class ExportUsersFromSelfMessageHandler : IMessageHandler<ExportUsersFromSelfMessage>
    {
        private readonly IUserService _userService;
        private readonly ICustomerRepository _customerRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly IContactRepository _contactRepository;
        private readonly ILogger _logger;

        public ExportUsersFromSelfMessageHandler(IUserService userService, ICustomerRepository customerRepository,
            IRoleRepository roleRepository, ILoggerFactory loggerFactory, IContactRepository contactRepository)
        {
            _userService = userService;
            _customerRepository = customerRepository;
            _roleRepository = roleRepository;
            _contactRepository = contactRepository;
            _logger = loggerFactory.CreateLogger<ExportUsersFromSelfMessageHandler>();
        }

        public void Handle(ExportUsersFromSelfMessage message)
        {

            var customer = message.Customer;
            // Without a customer nothing is imported, even when users and roles are present.
            if (customer == null)
            {
                return;
            }

            // The customer returned by Add replaces the local one, and its Id is the one given to
            // every role and user.
            customer.Id = 0;


            customer = _customerRepository.Add(customer);
            var dictRoles = new Dictionary<long, Role>();
            _logger.LogInformation($"Start export customer {customer.Id}; {message.Roles.Count};{message.Users.Count}");
            foreach (var role in message.Roles)
            {
                // The incoming id is kept as the dictionary key. It also becomes ExternalId when
                // that is empty, so role 42 with no ExternalId is saved with "42".
                var roleExtId = role.Id;
                role.Id = 0;
                role.CustomerId = customer.Id;
                if (string.IsNullOrEmpty(role.ExternalId))
                    role.ExternalId = roleExtId.ToString();
                var roleNew = _roleRepository.Save(role);
                dictRoles[roleExtId] = roleNew;
            }

            foreach (var user in message.Users)
            {
                user.Id = 0;
                user.CustomerId = customer.Id;
                user.Contact.Id = 0;
                user.ContactId = 0;
                // user.ContactId is taken from user.Contact.Id on the next line, after this Save.
                _contactRepository.Save(new List<Contracts.Entities.Contact> { user.Contact });
                user.ContactId = user.Contact.Id;

                _userService.Save(user);

                // Role links use user.Id as it stands after the user is saved. Incoming role ids
                // that are not in the message's Roles are skipped.
                foreach (var role in user.Roles)
                {
                    if (dictRoles.ContainsKey(role.Id))
                    {
                        var roleNew = dictRoles[role.Id];
                        _roleRepository.AddUserRole(user.Id, roleNew.Id);
                    }
                }
            }
            _logger.LogInformation($"End export customer {customer.Id}");
        }
    }
}
