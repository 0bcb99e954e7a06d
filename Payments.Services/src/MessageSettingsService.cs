/*
 * Caches localized message settings from a repository, with one container per language plus a
 * default container for entries that have no language. Init loads every row grouped by language,
 * and GetContainer makes each read wait until a load has finished. Cache misses fall through to
 * the repository via TryLoad, which stores what it finds. A lookup in a language that finds
 * nothing falls back to the language-less entry and copies it into the language container. Add and
 * Delete write through to the repository and keep the language-less entry in step with the
 * CultureConst.Default language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Messages;
using Payments.Services.Entities;

namespace Payments.Services
{
    public sealed class MessageSettingsService : IMessageSettingsService
    {
        private readonly Entities.MessageSettingsContainer _default = new Entities.MessageSettingsContainer(300);
        private readonly IMessageSettingsRepository _messageSettingsRepository;
        private readonly object _sync = new object();
        /// <summary>
        /// _isInit becomes true only after a complete load. _isInitStart marks a load in progress
        /// so that concurrent callers do not start a second one.
        /// </summary>
        private bool _isInit;
        private bool _isInitStart;

        private readonly Dictionary<string, Entities.MessageSettingsContainer> _dictLangSettings =
            new Dictionary<string, Entities.MessageSettingsContainer>(5);

        public MessageSettingsService(IMessageSettingsRepository messageSettingsRepository)
        {
            _messageSettingsRepository = messageSettingsRepository;
        }

        /// <summary>
        /// Resets both flags and empties every cache, then reloads synchronously on the calling
        /// thread.
        /// </summary>
        public void Refresh()
        {
            _isInitStart = false;
            _isInit = false;
            _default.Clear();
            lock (_sync)
            {
                foreach (var dictLangSetting in _dictLangSettings) dictLangSetting.Value.Clear();
                _dictLangSettings.Clear();
            }
            Init();
        }

        /// <summary>
        /// Double-checked under _sync so that only one caller performs the load; other callers
        /// return at once and keep polling in GetContainer. The finally block clears _isInitStart,
        /// so after a failed load _isInit stays false and the next GetContainer retries.
        /// </summary>
        private void Init()
        {
            if (_isInitStart)
                return;
            lock (_sync)
            {
                if (_isInitStart)
                    return;
                _isInitStart = true;
            }
            try
            {
                // Rows with a null or empty Lang land in _default through GetContainerInit.
                var allData = _messageSettingsRepository.GetAll().GroupBy(x => x.Lang);
                foreach (var group in allData)
                {
                    var container = GetContainerInit(group.Key);
                    foreach (var settingsData in group)
                        container[settingsData.Key] = settingsData;
                }
                _isInit = true;
            }
            finally
            {
                _isInitStart = false;
            }
        }

        /// <summary>
        /// A null or empty language maps to _default. Any other language gets a container created
        /// on first request, under the lock.
        /// </summary>
        private Entities.MessageSettingsContainer GetContainerInit(string lang)
        {
            if (string.IsNullOrEmpty(lang))
                return _default;
            lock (_sync)
            {
                if (_dictLangSettings.TryGetValue(lang, out var messageSettingsContainer)) return messageSettingsContainer;
                var settingsContainer = new Entities.MessageSettingsContainer(30);
                _dictLangSettings.Add(lang, settingsContainer);
                return settingsContainer;
            }
        }

        private Entities.MessageSettingsContainer GetContainer(string lang)
        {
            // Yields the thread between attempts. If Init throws, the exception leaves this loop
            // and reaches the caller.
            while (!_isInit)
            {
                Thread.Sleep(0);
                Init();
            }
            return GetContainerInit(lang);
        }

        public string GetByKey(string key, string lang, string def = null)
        {
            var data = GetData(key, lang)?.Value;
            // A whitespace-only stored value counts as missing, so def is returned.
            if (string.IsNullOrWhiteSpace(data))
                return def;
            return data;
        }

        public string GetByHost(string key, string host, string def = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Example: key "k", lang "de". The lookup checks the "de" cache, then the repository row
        /// for "de". If both miss, it checks the language-less cache and then the language-less
        /// row. A hit there is also cached under "de", so the next lookup skips the fallback. A
        /// blank lang stops after the first step.
        /// </summary>
        private MessageSettingsData GetData(string key, string lang)
        {
            var currentLang = string.IsNullOrWhiteSpace(lang) ? string.Empty : lang;
            var messageSettingsContainer = GetContainer(currentLang);
            var settingsData = messageSettingsContainer[key] ?? TryLoad(key, currentLang, messageSettingsContainer);
            if (settingsData != null || string.IsNullOrWhiteSpace(currentLang))
                return settingsData;
            var container = GetContainer(string.Empty);
            settingsData = container[key] ?? TryLoad(key, string.Empty, container);
            if (settingsData != null)
                messageSettingsContainer[key] = settingsData;
            return settingsData;
        }

        /// <summary>
        /// Removes the cached and the stored entry. For a blank lang, the language-less slot is
        /// refilled from the CultureConst.Default entry if one exists. For the default culture, the
        /// language-less entry is dropped only when it came from that culture.
        /// </summary>
        public void Delete(string key, string lang)
        {
            GetContainer(lang).Delete(key);
            _messageSettingsRepository.Delete(key, lang);
            if (string.IsNullOrWhiteSpace(lang))
            {
                var container = GetContainer(string.Empty);
                var containerInit = GetContainerInit(CultureConst.Default);
                var d = containerInit[key] ?? TryLoad(key, CultureConst.Default, containerInit);
                if (d != null)
                {
                    container[key] = d;
                    return;
                }
            }
            else if (IsDefault(lang))
            {
                var container = GetContainer(string.Empty);
                var messageSettingsData = container[key];
                if (messageSettingsData != null && (IsDefault(messageSettingsData.Lang)))
                    container.Delete(key);
            }
        }

        /// <summary>
        /// Reads only the language-less entry, with no fallback, and returns a whitespace value as
        /// it is.
        /// </summary>
        public string GetByKey(string key)
        {
            var container = GetContainer(null);
            var d = container[key] ?? TryLoad(key, string.Empty, container);
            return d?.Value;
        }

        public string GetDefault(string key, string def, string lang = null)
        {
            return GetByKey(key, lang) ?? def;
        }

        /// <summary>
        /// Goes straight to the repository and neither reads nor fills the cache.
        /// </summary>
        public List<MessageSettingsData> GetByKeys(IEnumerable<string> keys)
        {
            return _messageSettingsRepository.Get(keys);
        }

        private MessageSettingsData TryLoad(string key, string lang,
            Entities.MessageSettingsContainer messageSettingsContainer)
        {
            // Takes the first stored row whose Lang equals lang exactly. When lang is blank, it
            // takes the first row whose Lang is also blank.
            var messageSettingsData = _messageSettingsRepository.Get(key)
                ?.FirstOrDefault(x => x.Lang == lang || (string.IsNullOrWhiteSpace(lang) && string.IsNullOrWhiteSpace(x.Lang)));
            if (messageSettingsData != null)
                messageSettingsContainer[key] = messageSettingsData;
            return messageSettingsData;
        }

        public void Add(string key, string value, string lang)
        {
            // A new entry carrying the given value is built only when GetData, including its
            // fallback to the language-less entry, finds nothing. Otherwise the found entry is
            // saved and cached again.
            var messageSettingsData = GetData(key, lang) ?? new MessageSettingsData
            {
                Value = value,
                Key = key,
                Lang = lang
            };
            var messageSettingsContainer = GetContainer(lang);
            _messageSettingsRepository.Save(messageSettingsData);
            messageSettingsContainer[key] = messageSettingsData;

            // Also sets the language-less slot, unless that slot already holds an entry from
            // another language or one without a language.
            if (IsDefault(lang))
            {
                var container = GetContainer(string.Empty);
                var settingsData = container[key];
                if (settingsData == null || (IsDefault(settingsData.Lang)))
                    container[key] = messageSettingsData;
            }
        }

        private static bool IsDefault(string lang)
        {
            // Compares case-insensitively, so "EN" and "en" are treated alike.
            return string.Equals(lang, CultureConst.Default, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
