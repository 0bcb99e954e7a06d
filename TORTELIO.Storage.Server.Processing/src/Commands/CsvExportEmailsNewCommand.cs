/*
 * Gives every user of one configured customer a new random email password. Execute loads the short
 * records of the customer's users, whose id comes from the "customer" setting with 1 as default.
 * It then reads each user in full, skips those without an email, picks an email server by domain
 * and saves a UserEmail through the email service. Each user is handled in its own try block, so a
 * failure is logged with the user's id and the loop goes on to the next user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Processing.Handlers.Exports;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class CsvExportEmailsNewCommand: ICommand, IDisposable
    {
        private readonly ISettings _settings;
        private readonly IEmailService _emailService;
        private readonly IUserRepository _userRepository;
        private readonly IEmailServerRepository _emailServerRepository;
        private readonly ILogger _logger;

        private readonly string _userCsv;
        private int _customerId;

        public CsvExportEmailsNewCommand(ISettings settings, ILoggerFactory loggerFactory, IEmailService emailService,  IUserRepository userRepository, IEmailServerRepository emailServerRepository, ISingleRmqBus singleRmqBus)
        {
            _settings = settings;
            _emailService = emailService;
            _userRepository = userRepository;
            _emailServerRepository = emailServerRepository;
            _logger = loggerFactory.CreateLogger<CsvExportEmailsNewCommand>();
            _customerId = MessageHandlerSettingsHelper.GetAttIntValue(_settings, "customer", 1);
            _userCsv = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "csvFile", "emails.csv");
        }
        public void Dispose()
        {

        }

        public void Execute()
        {
            // Only the short records of the one configured customer are fetched here; the full
            // user is read by id inside the loop.
            var shortUsers = _userRepository.GetUsersByCustomers(new List<int> { _customerId });
         
            foreach (var sh in shortUsers)
            {
               // A fresh GUID string is run through ComputeMd5String before the try, so each user
               // gets its own value.
               var pass = Guid.NewGuid().ToString().ComputeMd5String();  
               try
                {
                    var user = _userRepository.Get(sh.Id);
                    // The null-conditional covers both a missing user and a user with a null or
                    // empty email; either one is skipped without a log line.
                    if (string.IsNullOrEmpty(user?.Email))
                    {
                        continue;
                    }

                    if (user != null)
                    {
                        _logger.LogInformation($"Try to set email password user: {user.Id}; {user.Email}");
                        var md = new UserEmail();
                        var serv = _emailServerRepository.GetServer(user.CustomerId).FirstOrDefault(x => user.Email.Contains(x.Domains));
                        md.Password = pass;
                        md.Email = user.Email;
                        md.UserId = user.Id;
                        md.EmailServer = serv;
                        _emailService.Save(md, user, false);
                    }
                }
                catch (Exception e)
                {
                    // The error is logged with the short record's id, since the full user may not
                    // have been loaded when the exception was thrown.
                    _logger.LogError(e, $"{sh.Id}; {e.Message}");
                }
            }
        }

    
    

        /// <summary>
        /// Reads a CSV file into new TValue objects, one per data line, and does nothing if the
        /// file is missing. The header decides the separator: ';' when it holds one, else ','.
        /// A value may hold the other character; one holding the file's own (unquoted) is split.
        /// </summary>
        private void LoadData<TValue>(string fileName, List<TValue> users, Action<string, TValue, string> func) where TValue : class, new()
        {
            if (!File.Exists(fileName))
            {
                return;
            }
            var data = File.ReadAllLines(fileName);

           
            
            var fileInfo = new FileInfo(fileName);
           
            // The file is moved to the same directory under a name with a leading underscore, e.g.
            // data/emails.csv becomes data/_emails.csv, overwriting any earlier copy, so a
            // repeated run no longer finds it. Its lines are already in memory, so parsing goes on
            // from data.
            var newName = fileInfo.Directory.FullName + Path.DirectorySeparatorChar +  "_" + fileInfo.Name;
            fileInfo.MoveTo(newName, true);
            var dict = new Dictionary<int, string>();

            for (var i = 0; i < data.Length; i++)
            {
                var line = data[i];

                var split = line.Split(data[0].Contains(';') ? ';' : ',');
                if (i == 0)
                {
                    FillHeaders(split, dict);
                    continue;
                }

                var obj = new TValue();
                for (var j = 0; j < split.Length; j++)
                {
                    var s = split[j];
                    // Empty values, the text NULL in any case and columns with no header name are
                    // skipped, and those properties keep their defaults. A line holding only such
                    // values still adds an empty object.
                    if (string.IsNullOrEmpty(s) || s.ToUpperInvariant() == "NULL" || !dict.ContainsKey(j))
                    {
                        continue;
                    }

                    var field = dict[j];
                    func.Invoke(field, obj, s);
                }

                users.Add(obj);
            }
        }

        private static void FillHeaders(string[] items, Dictionary<int, string> dict)
        {
            for (var i = 0; i < items.Length; i++)
            {
                // Headers are lowercased so that mapping does not depend on the file's casing; a
                // blank header leaves its column unmapped.
                var item = items[i].ToLowerInvariant(); 
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                dict[i] = item;
            }
        }

        private static void MapUsers(string field, UserExportData obj, string item)
        {
            // Several header names fill one property. Unknown headers are ignored, and a later
            // column with the same alias overwrites an earlier one.
            switch (field.ToLowerInvariant())
            {
                case "login":
                case "username":
                case "user":

                    obj.Login = item;
                    break;
                case "email":
                case "mail":
                    obj.Email = item;
                    break;
                case "password":
                case "pwd":
                case "pass":
                    obj.Password = item;
                    break;
            }
        }


    }

 
}
