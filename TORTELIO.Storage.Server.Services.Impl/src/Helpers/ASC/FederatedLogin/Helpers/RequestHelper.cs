/*
 * Sends one HTTP request with WebRequest and returns the response body as text. A non-empty body
 * is UTF-8 encoded and written only for methods other than GET. If reading the response raises a
 * WebException whose error response has a json, text, xml or html content type, the error body
 * becomes the message of a thrown InvalidOperationException wrapping the original. Otherwise the
 * request is aborted and the WebException rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TORTELIO.Storage.Server.Services.Impl.Helpers.ASC.FederatedLogin.Helpers
{
    public class RequestHelper
    {
        public static string PerformRequest(string uri, string contentType = "", string method = "GET",
            string body = "", Dictionary<string, string> headers = null, int timeout = 300)
        {

            if (string.IsNullOrEmpty(uri))
                throw new ArgumentNullException("uri");
            var request = WebRequest.Create(uri);
            request.Method = method;
            // WebRequest.Timeout is in milliseconds, so the default 300 allows 0.3 seconds.
            request.Timeout = timeout;

            if (headers != null)
            {
                foreach (var key in headers.Keys)
                {
                    request.Headers.Add(key, headers[key]);
                }
            }
            if (!string.IsNullOrEmpty(contentType))
            {
                request.ContentType = contentType;
            }
            // A null body is treated like an empty one, so nothing is written.
            var data = System.Text.Encoding.UTF8.GetBytes(body ?? "");
            if (request.Method != WebRequestMethods.Http.Get && data.Length > 0)
            {
                request.ContentLength = data.Length;
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(data, 0, data.Length);
                }
            }
            try
            {
                using (var response = request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        // A missing response stream yields null rather than an empty string.
                        if (responseStream == null)
                            return null;
                        using (var readStream = new StreamReader(responseStream))
                        {
                            return readStream.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                var errorResponse = webEx?.Response;
                if (errorResponse != null)
                {
                    contentType = errorResponse.ContentType;
                    var result = "";

                    // The check is a case-sensitive substring match, so "application/json;
                    // charset=utf-8" counts as textual.
                    if (contentType.Contains("json") || contentType.Contains("text") || contentType.Contains("xml") || contentType.Contains("html"))
                    {
                        using (var readStream = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            result = readStream.ReadToEnd();
                        }
                        throw new InvalidOperationException(result, webEx);
                    }
                }
                request.Abort();

                // throw; rethrows the original exception with its stack trace kept.
                throw;
            }
        }
    }
}
