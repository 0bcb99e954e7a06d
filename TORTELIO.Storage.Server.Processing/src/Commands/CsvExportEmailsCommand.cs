/*
 * Links CSV-supplied passwords to existing users' email through IEmailService.Link. Execute loads
 * rows with LoadData, which picks ';' or ',' as the separator and accepts several header aliases
 * in any letter case. It then handles each row on its own: rows without a login or with an unknown
 * login are skipped, and an exception is logged before moving on to the next row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.ExportUsers;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class CsvExportEmailsCommand : ICommand
    {
        private readonly ISettings _settings;
        private readonly IEmailService _emailService;
        private readonly IUserRepository _userRepository;
        private readonly ILogger _logger;
        private readonly string _userCsv;
        private int _customerId;


        public CsvExportEmailsCommand(ISettings settings,
            ILoggerFactory loggerFactory,
            IEmailService emailService,
            IUserRepository userRepository,
            ISingleRmqBus singleRmqBus)
        {
            _settings = settings;
            _emailService = emailService;
            this._userRepository = userRepository;

            // Log entries are written under the CsvExportUsersCommand category, not this class's.
            _logger = loggerFactory.CreateLogger<CsvExportUsersCommand>();
            _customerId = _settings.GetAttIntValue("customer", 1);
            // Defaults to emails.csv, resolved against the working directory when relative.
            _userCsv = settings.GetAttStrValue("csvFile", "emails.csv");
        }

        public void Dispose()
        {
        }

        public void Execute()
        {
            List<UserExportData> users = new List<UserExportData>();
            LoadData(_userCsv, users, MapUsers);
            foreach (var exportData in users)
            {
                // Logged before the empty check, so rows without a login still produce a log line.
                _logger.LogInformation("Email processing: " +
                                       $"{exportData.Login}");
                if (!String.IsNullOrEmpty(exportData.Login))
                {
                    try
                    {
                        // An unknown login returns null and the row is skipped without a log
                        // entry.
                        var user = _userRepository.Get(exportData.Login);
                        if (user != null)
                        {
                            _logger.LogInformation(
                                $"Try to set email password user: {user.Id}; {user.Email}");
                            _emailService.Link(exportData.Password, user);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, e.Message);
                    }
                }
            }
        }


        /// <summary>
        /// Returns with the list unchanged when the file is absent. Otherwise it reads every line,
        /// then renames the file with a "_" prefix (overwriting), so a rerun finds nothing to
        /// import.
        /// </summary>
        private void LoadData<TValue>(string fileName, List<TValue> users, Action<string, TValue, string> func)
            where TValue : class, new()
        {
            if (!File.Exists(fileName))
                return;
            var fileLines = File.ReadAllLines(fileName);
            FileInfo fileInfo = new FileInfo(fileName);
            var s = Path.Combine(fileInfo.Directory.FullName, "_" + fileInfo.Name);
            fileInfo.MoveTo(s, true);
            {
                var dict = new Dictionary<int, string>();
                for (var i = 0; i < fileLines.Length; i++)
                {
                    // The header decides the separator: ';' when it holds one, else ','. A value
                    // may hold the other character; one holding the file's own (unquoted) is split.
                    var rows = fileLines[i].Split(fileLines[0].Contains(';') ? ';' : ',');
                    if (i == 0)
                    {
                        FillHeaders(rows, dict);
                    }
                    else
                    {
                        TValue obj = new TValue();
                        for (int j = 0; j < rows.Length; j++)
                        {
                            string item = rows[j];
                            // Empty cells, "NULL" in any case, and columns without a header are
                            // skipped; the row is still added, possibly with a null Login.
                            if (!String.IsNullOrEmpty(item) && item.ToUpperInvariant() != "NULL" &&
                                dict.ContainsKey(j))
                            {
                                var field = dict[j];
                                func.Invoke(field, obj, item);
                            }
                        }

                        users.Add(obj);
                    }
                }
            }
        }

        /// <summary>
        /// Lower-cases each header so MapUsers can match aliases regardless of case; empty header
        /// cells leave their column unmapped.
        /// </summary>
        private static void FillHeaders(string[] items, Dictionary<int, string> dict)
        {
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i].ToLowerInvariant();
                if (!String.IsNullOrEmpty(item))
                {
                    dict[i] = item;
                }
            }
        }

        /// <summary>
        /// Several aliases fill the same property: a header of "PWD", "pass" or "Password" all set
        /// Password. If two aliased columns are both filled, the later column wins.
        /// </summary>
        private static void MapUsers(string field, UserExportData obj, string item)
        {
            string name = field.ToLowerInvariant();
            switch (name)
            {
                case "username":
                case "login":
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
