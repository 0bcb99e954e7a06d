/*
 * Sends every user in the system to the bus, grouped by customer. Execute reads all user ids,
 * loads the full users in batches of 100, then for each customer publishes one
 * ExportUsersFromSelfMessage that holds the customer, its users and its roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Processing.Handlers.Exports;
using TORTELIO.Storage.Server.Services.Customers;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class ExportUsersFromSelfCommand: ICommand, IDisposable
    {
        private readonly ICustomersService _customersService;
        private readonly IUserRepository _userRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IRoleRepository _roleRepository;

        public ExportUsersFromSelfCommand(ICustomersService customersService, IUserRepository userRepository, 
            ISingleRmqBus singleRmqBus, IRoleRepository roleRepository)
        {
            _customersService = customersService;
            _userRepository = userRepository;
            _singleRmqBus = singleRmqBus;
            _roleRepository = roleRepository;
        }
        public void Dispose()
        {
            
        }

        public void Execute()
        {
            var allUsers = _userRepository.GetAll();
            var users = new List<User>(allUsers.Count);

            var tempUsers = new List<long>();
            var take = 0;
            // The loop stops after a batch shorter than 100. 250 ids give batches of 100, 100 and
            // 50, while 200 ids end with an empty batch, so GetByIds is called once with no ids.
            var count = 100;
            do
            {

                tempUsers = allUsers.Skip(take).Take(count).ToList();
                    users.AddRange(_userRepository.GetByIds(tempUsers));
                 take += count;
            } while ( tempUsers.Count == count && tempUsers.Count > 0);


            // The customer, its roles and the message are fetched and sent per group, so a
            // customer with no users gets no message.
            var grByCust = users.GroupBy(x => x.CustomerId).ToList();
            foreach (var gr in grByCust)
            {
                var cid = gr.Key;
               var cust = _customersService.Get(cid);
               var roles =_roleRepository.GetByCustomer(new List<int>() { cid }, null); 
                _singleRmqBus.Publish( new ExportUsersFromSelfMessage()
                {
                    Customer = cust, 
                    Users = gr.Select(x=>x).ToList(),
                    Roles = roles
                });
            }
           
        }
    }
}
