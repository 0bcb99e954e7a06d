/*
 * Wraps a remote document API over HTTP. Login posts credentials as JSON and returns the raw
 * response body. The other methods send GET requests with a caller-supplied token to fetch a
 * directory tree, a document's content stream, or file info. Each call builds its own HttpClient
 * from a fresh handler and blocks on the async send and read, so callers wait synchronously. No
 * state is kept between calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Services.Impl.Sync
{
	public sealed class ApiDiskService : IApiDiskService
	{
		/// <summary>
		/// Returns the response body text whatever the status code, since nothing here checks
		/// success.
		/// </summary>
		public string Login(string userName, string password, string apiUrl)
		{
			var handler = GetHttpClientHandler();
			var url = StringHelper.UrlCombine(apiUrl, "api/v2/auth/login");
			using HttpClient client = new HttpClient(handler);
			var request = new HttpRequestMessage
			{
				RequestUri = new Uri(url),
				Method = HttpMethod.Post,
				Content = JsonContent.Create(new { Login = userName, Password = password }),
			};
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

			return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
		}
		public string GetDirectoryTree(long? id, string token, string apiUrl)
		{
			var handler = GetHttpClientHandler();
			// A null id interpolates as an empty string, giving a query ending in "Id=".
			var url = StringHelper.UrlCombine(apiUrl, $"api/v1/DocumentDirectory?Id={id}");
			using HttpClient client = new HttpClient(handler);
			var request = new HttpRequestMessage
			{
				RequestUri = new Uri(url),
				Method = HttpMethod.Get,
			};
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			// The token becomes the whole Authorization value; no scheme prefix is added here.
			request.Headers.Add("Authorization", token);

			return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
		}
		public Stream GetFileStream(long? id, string token, string apiUrl)
		{
			var handler = GetHttpClientHandler();
			var url = StringHelper.UrlCombine(apiUrl, $"api/v1/Documents?Id={id}");
			using HttpClient client = new HttpClient(handler);
			var request = new HttpRequestMessage
			{
				RequestUri = new Uri(url),
				Method = HttpMethod.Get,
			};
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			request.Headers.Add("Authorization", token);

			// Returns the body as a stream instead of text.
			return client.SendAsync(request).Result.Content.ReadAsStreamAsync().Result;
		}

		/// <summary>
		/// Used by all four request methods; each call gets a new handler, so no connection pool
		/// outlives a request.
		/// </summary>
		private static HttpClientHandler GetHttpClientHandler()
		{
			return new HttpClientHandler()
			{
				SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
				ClientCertificateOptions = ClientCertificateOption.Manual
			};
		}

		public string GetFileInfo(long? id, string token, string apiUrl)
		{
			var handler = GetHttpClientHandler();
			// Same endpoint and query as GetDirectoryTree.
			var url = StringHelper.UrlCombine(apiUrl, $"api/v1/DocumentDirectory?Id={id}");
			using HttpClient client = new HttpClient(handler);
			var request = new HttpRequestMessage
			{
				RequestUri = new Uri(url),
				Method = HttpMethod.Get,
			};
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			request.Headers.Add("Authorization", token);

			return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
		}
	}
}
