/*
 * Keeps an in-memory cache of message settings, with one container per language. The repository
 * fills it in a single load on first use, and settings with no language go into a default
 * container. Readers wait until that load has finished. A key missing from the cache is then
 * fetched from the repository by key and cached. Refresh empties every container and loads
 * everything again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TORTELIO.Payments.Services.Entities;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Messages;

namespace TORTELIO.Payments.Services
{
	public sealed class MessageSettingsService : IMessageSettingsService
	{
		private readonly IMessageSettingsRepository _messageSettingsRepository;
		/// <summary>
		/// _isInit becomes true once a full load has completed; _isInitStart is true only while a
		/// load is running, so that just one caller performs it.
		/// </summary>
		private bool _isInit;
		private bool _isInitStart;

		/// <summary>
		/// Holds settings whose Lang is null or empty; GetContainerInit returns it for a null or
		/// empty lang.
		/// </summary>
		private readonly MessageSettingsContainer _default = new MessageSettingsContainer(300);

		private readonly Dictionary<string, MessageSettingsContainer> _dictLangSettings;
		private readonly object _sync = new object();

		public MessageSettingsService(IMessageSettingsRepository messageSettingsRepository)
		{
			_dictLangSettings = new Dictionary<string, MessageSettingsContainer>(5);
			_messageSettingsRepository = messageSettingsRepository;
		}

		public void Refresh()
		{
			// The flags are reset before clearing, so the Init call below starts a fresh load and
			// GetContainer callers wait for it.
			_isInitStart = false;
			_isInit = false;
			_default.Clear();
			
			foreach (var dictLangSetting in _dictLangSettings)
			{
				dictLangSetting.Value.Clear();
			}
			_dictLangSettings.Clear();

			Init();
		}

		private void Init()
		{
			// Check, lock, check again: the first caller to set _isInitStart does the load, and
			// the others return at once and keep looping in GetContainer.
			if (_isInitStart)
			{
				return;
			}

			lock (_sync)
			{
				if (_isInitStart)
				{
					return;
				}

				_isInitStart = true;
			}

			try
			{
				var settings = _messageSettingsRepository.GetAll();
				// Grouping by Lang sends a null or empty Lang to _default. Within a language, a
				// later row with the same key overwrites an earlier one.
				var groupLang = settings.GroupBy(x => x.Lang);

				foreach (var group in groupLang)
				{
					var container = GetContainerInit(group.Key);

					foreach (var messageSettingsData in group)
					{
						container[messageSettingsData.Key] = messageSettingsData;
					}
				}

				_isInit = true;
			}
			finally
			{
				// This runs even when GetAll throws; _isInit then stays false, so a later
				// GetContainer loop calls Init and tries the load again.
				_isInitStart = false;
			}
		}

		private MessageSettingsContainer GetContainerInit(string lang)
		{
			if (string.IsNullOrEmpty(lang))
			{
				return _default;
			}

			lock (_sync)
			{
				if (_dictLangSettings.ContainsKey(lang))
				{
					return _dictLangSettings[lang];
				}

				var container = new MessageSettingsContainer(30);
				_dictLangSettings.Add(lang, container);

				return container;
			}
		}

		private MessageSettingsContainer GetContainer(string lang)
		{
			// Yields the thread and calls Init on every pass until some load has finished; Init
			// does nothing while another caller's load is in progress.
			while (!_isInit)
			{
				Thread.Sleep(0);
				Init();
			}

			return GetContainerInit(lang);
		}

		public string Get(string key, string lang)
		{
			var settingsData = GetData(key, lang);
			return settingsData?.Value;
		}

		private MessageSettingsData GetData(string key, string lang)
		{
			MessageSettingsContainer messageSettingsContainer = GetContainer(lang);

			// On a cache miss the value comes from TryLoad, which also caches it.
			return messageSettingsContainer[key] ?? TryLoad(key, messageSettingsContainer);
		}

		public void Delete(string key, string lang)
		{
			var messageSettingsContainer = GetContainer(lang);
			messageSettingsContainer.Delete(key);
			// The entry is removed from the cache first, then from the repository by key and
			// language.
			_messageSettingsRepository.Delete(key, lang);
		}

		public string Get(string key)
		{
			MessageSettingsContainer messageSettingsContainer = GetContainer(null);
			var settingsData = messageSettingsContainer[key] ?? TryLoad(key, messageSettingsContainer);
			return settingsData?.Value;
		}

		public string GetDefault(string key, string def)
		{
			return Get(key) ?? def;
		}

		/// <summary>
		/// Goes straight to the repository and neither reads nor fills the cache.
		/// </summary>
		public List<MessageSettingsData> Get(IEnumerable<string> keys)
		{
			return _messageSettingsRepository.Get(keys);
		}

		/// <summary>
		/// Queries the repository by key alone and takes the first row returned. That row is stored
		/// in the given container, whatever its Lang, and null is returned when nothing matches.
		/// </summary>
		private MessageSettingsData TryLoad(string key, MessageSettingsContainer messageSettingsContainer)
		{
			var keyValues = _messageSettingsRepository.Get(key);
			var settingsData = keyValues?.FirstOrDefault();

			if (settingsData != null)
			{
				messageSettingsContainer[key] = settingsData;
			}

			return settingsData;
		}

		public void Add(string key, string value, string lang)
		{
			// If the key already exists in the cache or the repository, that record is saved back
			// as found; value and lang are used only to build a new record.
			var settingsData = GetData(key, lang);

			if (settingsData == null)
			{
				settingsData = new MessageSettingsData();
				settingsData.Value = value;
				settingsData.Key = key;
				settingsData.Lang = lang;
			}

			var containerSettings = GetContainer(lang);
			_messageSettingsRepository.Save(settingsData);

			containerSettings[key] = settingsData;
		}
	}
}
