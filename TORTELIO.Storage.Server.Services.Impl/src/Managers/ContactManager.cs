using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    /// <summary>
    /// Contact ids kept in message settings as a list separated by commas, semicolons or spaces.
    /// </summary>
    public class ContactManager : IContactManager
    {
        private readonly IMessageSettingsService _messageSettingsService;

        public ContactManager(IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;
        }

        /// <summary>
        /// A required setting that is missing throws; entries that are not numbers are skipped.
        /// </summary>
        public IEnumerable<long> GetContactIdsFromSettings(string key, bool required = true)
        {
            var value = _messageSettingsService.Get(key);
            if (value == null && required)
                throw new InvalidOperationException($"Message setting {key} is not set");

            return (value ?? string.Empty)
                .Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => long.TryParse(x, out var id) ? id : (long?)null)
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .Distinct()
                .ToList();
        }
    }
}
