/*
 * Sends JSON requests over HTTP with HttpWebRequest for SearchService and returns either the raw
 * body or the body parsed by Newtonsoft.Json. Each call joins host and path into a URL, sets
 * 20-second timeouts, adds any headers and reads the whole reply as a string. Failures are
 * rethrown as a plain Exception that carries only the original message, so callers can inspect
 * nothing but that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace Bralanor.Search.Core.Rest
{
    internal sealed class CallWebApiService : ICallWebApiService
    {
        /// <summary>
        /// Returns the raw response body. When data is null or empty, no request is sent and an
        /// empty string is returned.
        /// </summary>
        public string PostData(string host, string path, string data, List<KeyValuePair<string, string>> headers)
        {
            var responseString = string.Empty;
            var url = string.Format("{0}/{1}", host, path);
            
            if (host.EndsWith("/") || path.StartsWith("/"))
            {
                url = string.Format("{0}{1}", host, path);
            }
            
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 20 * 1000; // 20 sec
            req.ReadWriteTimeout = 20 * 1000; // 20 sec
            req.ContinueTimeout = 20 * 1000; // 20 sec
            
            if (headers != null && headers.Any())
            {
                headers.ForEach(x => req.Headers.Add(x.Key, x.Value));
            }
            
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    using (var sw = new StreamWriter(req.GetRequestStream()))
                    {
                        sw.Write(data);
                    }

                    // The response is read only after the using block above has closed the request
                    // stream, which completes the upload.
                    using (var tr = new StreamReader(req.GetResponse().GetResponseStream()))
                    {
                        responseString = tr.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    // Only the message survives; the WebException type and status are dropped,
                    // which is why SearchService.IsReady searches the text for 404.
                    throw new Exception(e.Message);
                }
            }
            
            return responseString;
        }

        public TValue PostData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers)
        {
            var response = PostData(host, path, data, headers);
            
            // Any body containing the quoted text "Errors" is treated as a failure and yields
            // default (null for reference types) instead of being parsed.
            if (response.Contains("\"Errors\""))
            {
                return default(TValue);
            }
            
            return JsonConvert.DeserializeObject<TValue>(response);
        }

        public TValue GetData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers)
        {
            var retVal = default(TValue);
            var url = !string.IsNullOrEmpty(data) ? $"{host}/{path}/{data}" : $"{host}/{path}";
            
            if (host.EndsWith("/") || path.StartsWith("/"))
            {
                url = !string.IsNullOrEmpty(data) ? host + path + "/" + data : host + path;
            }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 20 * 1000; // 20 sec
            req.ReadWriteTimeout = 20 * 1000; // 20 sec
            req.ContinueTimeout = 20 * 1000; // 20 sec
            
            if (headers != null && headers.Any())
            {
                headers.ForEach(x => req.Headers.Add(x.Key, x.Value));
            }
            
            try
            {
                // A null stream leaves retVal at default without raising an error.
                var stream = req?.GetResponse()?.GetResponseStream();
                
                if (stream != null)
                {
                    using (var tr = new StreamReader(stream))
                    {
                        retVal = JsonConvert.DeserializeObject<TValue>(tr.ReadToEnd());
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            
            return retVal;
        }
    }
}
