// Stands in for the maker's bus framework (Bralanor.Msa): settings classes read their section of
// the host's configuration: appsettings.json and appsettings.{DOTNET_ENVIRONMENT}.json beside the
// program, then environment variables (as the hosts' Program builds it).
using System;
using Microsoft.Extensions.Configuration;

namespace Bralanor.Msa.Common.Settings
{
    public abstract class SettingsBase
    {
        static readonly Lazy<IConfiguration> Config = new Lazy<IConfiguration>(() =>
        {
            var envName = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production";
            return new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                .AddJsonFile($"appsettings.{envName}.json", optional: true, reloadOnChange: false)
                .AddEnvironmentVariables()
                .Build();
        });

        internal static IConfiguration Configuration => Config.Value;

        protected abstract string SectionName { get; }

        /// <summary>
        /// The section named SectionName. When it is missing, a required section comes back empty,
        /// one that is not required comes back null.
        /// </summary>
        protected IConfigurationSection GetElement(bool required)
        {
            var section = Configuration.GetSection(SectionName);
            return section.Exists() || required ? section : null;
        }
    }
}
