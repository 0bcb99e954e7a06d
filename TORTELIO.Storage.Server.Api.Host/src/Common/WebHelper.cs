using System;
using System.Text;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
	public static class WebHelper
	{
		/// <summary>
		/// The UTF-8 text of a base64 value.
		/// </summary>
		public static string FromBase64(string value)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(value));
		}
	}
}
