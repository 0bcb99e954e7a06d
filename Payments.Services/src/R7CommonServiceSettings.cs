/*
 * Supplies the API base URL and login credentials. It starts from built-in defaults, then
 * overrides each value from the "R7Common" section of an optional appsettings.json in the
 * application base directory. Any key that is absent keeps its default.
 */
using System;
using Microsoft.Extensions.Configuration;
using TORTELIO.Storage.Server.Contracts.Payments;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace Payments.Services
{
	public sealed class R7CommonServiceSettings : IR7CommonServiceSettings
	{
		public R7CommonServiceSettings()
		{
			ApiUrl = "https://license.example";
			User = new R7UserAuth { Email = "some@mail.example", Password = "******" };
			var configurationSection = new ConfigurationBuilder()
				.SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
				.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
				.Build()
				.GetSection("R7Common");
			// GetSection returns an empty section rather than null when the section is missing, so
			// missing keys read as null and the defaults survive through ??.
			if (configurationSection != null)
			{
				ApiUrl = configurationSection.GetSection("ApiUrl")?.Value ?? ApiUrl;
				User.Email = configurationSection.GetSection("UserEmail")?.Value ?? User.Email;
				User.Password = configurationSection.GetSection("Password")?.Value ?? User.Password;
			}
		}

		public string ApiUrl { get; }
		public R7UserAuth User { get; }
	}
}
