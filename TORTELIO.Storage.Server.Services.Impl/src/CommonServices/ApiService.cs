/*
 * Sends synchronous HTTP requests through one shared client and returns the response body as a
 * string, or deserializes it with Newtonsoft.Json into the caller's type. The typed methods build
 * on the string form, and all requests go through Send.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.CommonServices;

namespace TORTELIO.Storage.Server.Services.Impl.CommonServices
{
    /// <summary>
    /// Calls another service over HTTP: data is posted as a JSON body, or given as the query of a
    /// GET; a JSON answer is read into TValue. A failed status throws HttpRequestException.
    /// </summary>
    public class ApiService : IApiService
    {
        /// <summary>
        /// A single static client serves every instance and call, so requests share its
        /// connections.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public string PostData(string host, string path, string data, List<KeyValuePair<string, string>> headers = null)
        {
            return Send(HttpMethod.Post, new Uri(new Uri(host), path), data, headers);
        }

        public TValue PostData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers = null)
        {
            return JsonConvert.DeserializeObject<TValue>(PostData(host, path, data, headers));
        }

        public TValue GetData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers = null)
        {
            // The data string replaces the whole query, so any query already on the path is
            // dropped, and null gives an empty query.
            var uri = new UriBuilder(new Uri(new Uri(host), path)) { Query = data ?? string.Empty }.Uri;
            return JsonConvert.DeserializeObject<TValue>(Send(HttpMethod.Get, uri, null, headers));
        }

        private static string Send(HttpMethod method, Uri uri, string data, List<KeyValuePair<string, string>> headers)
        {
            using var request = new HttpRequestMessage(method, uri);
            // Only non-null data becomes a UTF-8 JSON body, so a GET carries no content.
            if (data != null)
                request.Content = new StringContent(data, Encoding.UTF8, "application/json");
            foreach (var header in headers ?? new List<KeyValuePair<string, string>>())
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);

            using var response = Client.Send(request);
            // A non-success status throws before the body is read, so callers never receive an
            // error body as a result.
            response.EnsureSuccessStatusCode();
            using var reader = new System.IO.StreamReader(response.Content.ReadAsStream());
            return reader.ReadToEnd();
        }
    }
}
