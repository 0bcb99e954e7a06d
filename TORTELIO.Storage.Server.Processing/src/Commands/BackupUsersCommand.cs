/*
 * Gathers account data into one in-memory snapshot: Execute fills a BackupUserData with all email
 * servers, customers, users and user-email links, taken from the repositories and the customer
 * service. The snapshot is a local variable and is not written anywhere before Execute returns.
 */
using System;
using System.Collections.Generic;
using Bralanor.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Customers;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class BackupUsersCommand: ICommand, IDisposable
    {
        private readonly IUserRepository _userRepository;
        private readonly ICustomersService _customersService;
        private readonly IEmailServerRepository _emailServerRepository;
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly  ILogger _logger;
        
        public BackupUsersCommand(IUserRepository userRepository, ILoggerFactory loggerFactory, 
            ICustomersService customersService,IEmailServerRepository emailServerRepository, 
            IUserEmailRepository userEmailRepository)
        {
            _userRepository = userRepository;
            _customersService = customersService;
            _emailServerRepository = emailServerRepository;
            _userEmailRepository = userEmailRepository;
            _logger = loggerFactory.CreateLogger<BackupUsersCommand>();
        }
        
        public void Dispose()
        {
        }

        public void Execute()
        {
            // The calls below run in order with no error handling, so an exception from any source
            // ends Execute before the end message is logged.
            _logger.LogInformation("Start user backup");
            var back = new BackupUserData();
            
            back.EmailServers = _emailServerRepository.GetAll();
            back.Customers = _customersService.GetAll();
            // Users are loaded in two steps: the result of GetAll on the user repository is passed
            // to GetByIds, whose result becomes the user list.
            var ids = _userRepository.GetAll();
            back.Users = _userRepository.GetByIds(ids);
            back.UserEmails = _userEmailRepository.GetAll();
            _logger.LogInformation("End user backup");
        }
    }

    
    /// <summary>
    /// Holds the four lists gathered by BackupUsersCommand; each list stays null until Execute
    /// assigns it.
    /// </summary>
    public sealed class BackupUserData
    {
        public List<Customer> Customers { get; set; }
        public List<User> Users { get; set; }
        public List<EmailServer> EmailServers { get; set; }
        public List<UserEmail> UserEmails { get; set; }
    }
}
