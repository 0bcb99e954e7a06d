/*
 * Loads the search service address from the documentSearchServiceSettings configuration section
 * and exposes it as ApiUrl. The constructor reads the section through SettingsBase.GetElement and
 * throws at once if its host value is missing or empty.
 */
using Bralanor.Msa.Common.Settings;
using Bralanor.Search.Core.Rest;
using Microsoft.Extensions.Configuration;

namespace TORTELIO.Storage.Server.Services.Impl.Searcher.Entities
{
	public class DocumentSearchServiceSettings : SettingsBase, ISearchServiceSettings
	{
		public DocumentSearchServiceSettings()
		{
			var section = GetElement(true);
			GetHost(section);
		}

		private void GetHost(IConfigurationSection section)
		{
			var hostSection = section.GetSection("host");
			if (hostSection == null || string.IsNullOrEmpty(hostSection.Value))
			{
				throw new System.Exception("Set documentSearchServiceSettings host in configuration.");
			}
			ApiUrl = hostSection.Value;
		}

		protected override string SectionName => "documentSearchServiceSettings";
		public string ApiUrl { get; private set; }
	}
}
