/*
 * Supplies the license API base URL and login credentials. Built-in defaults are set first. Each
 * value is then replaced by its key under the R7Common section of the optional appsettings.json in
 * the application base directory, when that key is present.
 */
using Microsoft.Extensions.Configuration;
using TORTELIO.Payments.Contracts;
using System;

namespace TORTELIO.Payments.Services
{
	public sealed class R7CommonServiceSettings : IR7CommonServiceSettings
	{
		public R7CommonServiceSettings()
		{
			ApiUrl = "https://license.vendor.example";
			User = new R7UserAuth
			{
				Email = "some@vendor.example",
				Password = "******"
			};

			var builder = new ConfigurationBuilder().SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
				.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

			var properties = builder.Build().GetSection("R7Common");

			if (properties != null)
			{
				// Each key is read separately, so the file may override only some values; a
				// missing file or key leaves Value null and keeps the default.
				ApiUrl = properties.GetSection("ApiUrl")?.Value ?? ApiUrl;
				User.Email = properties.GetSection("UserEmail")?.Value ?? User.Email;
				User.Password = properties.GetSection("Password")?.Value ?? User.Password;
			}
		}

		public string ApiUrl { get; }

		public R7UserAuth User { get; }
	}
}
