// Stand-in for FileStorage.Contracts.Rest: HTTP calls to one node of the remote file-storage service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace FileStorage.Contracts.Rest.Impl
{
    internal sealed class RestCaller
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        private readonly string _host;

        public RestCaller(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentException("Host is empty", nameof(host));
            }

            _host = host.TrimEnd('/');
        }

        /// <summary>path with its query: Url("/api/v1/files/size", ("externalId", "a b")) gives .../size?externalId=a%20b.</summary>
        public string Url(string path, params (string Name, object Value)[] query)
        {
            return _host + path + "?" + string.Join("&", query
                .Where(x => x.Value != null)
                .Select(x => x.Name + "=" + Uri.EscapeDataString(Convert.ToString(x.Value, System.Globalization.CultureInfo.InvariantCulture))));
        }

        /// <summary>The JSON answer, or default when the service answers 404.</summary>
        public T Send<T>(HttpMethod method, string url, Stream body = null)
        {
            using (var response = Call(method, url, body))
            {
                return response == null ? default : JsonSerializer.Deserialize<T>(response.Content.ReadAsStream());
            }
        }

        public void Send(HttpMethod method, string url, Stream body = null)
        {
            using (Call(method, url, body))
            {
            }
        }

        /// <summary>The body read into memory, or null when the service answers 404.</summary>
        public MemoryStream GetStream(string url)
        {
            using (var response = Call(HttpMethod.Get, url, null))
            {
                if (response == null)
                {
                    return null;
                }

                var result = new MemoryStream();
                response.Content.ReadAsStream().CopyTo(result);
                result.Position = 0;
                return result;
            }
        }

        /// <summary>The request body is the caller's stream and stays open.</summary>
        private static HttpResponseMessage Call(HttpMethod method, string url, Stream body)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StreamContent(body);
            }

            var response = Client.Send(request, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                response.Dispose();
                return null;
            }

            response.EnsureSuccessStatusCode();
            return response;
        }
    }
}
