/*
 * Sends HTTP requests with HttpWebRequest and returns the response body either as text or as a
 * Json.NET-deserialized value. Every public method builds the URL with BuildUrl and ends in
 * SendRaw. SendRaw writes an optional JSON body, reads the whole response as a string and rewraps
 * any failure in a plain Exception. The generic methods return default instead of deserializing an
 * empty body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using Newtonsoft.Json;

namespace Bralanor.Search.Core.Rest;

internal sealed class CallWebApiService : ICallWebApiService
{
    /// <summary>
    /// One value serves the connect, read/write and continue timeouts, so a stalled call can wait
    /// up to 20 seconds at each of them.
    /// </summary>
    private const int TimeoutMs = 20000;

    public string PostData(string host, string path, string data, List<KeyValuePair<string, string>> headers)
    {
        // With an empty payload no request is sent and the caller gets an empty string.
        if (string.IsNullOrEmpty(data))
        {
            return string.Empty;
        }

        return SendRaw("POST", BuildUrl(host, path), data, headers);
    }

    public TValue PostData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers)
    {
        var response = PostData(host, path, data, headers);
        // Any body containing the quoted word Errors, anywhere in its text, yields default instead
        // of a deserialized value.
        if (string.IsNullOrEmpty(response) || response.Contains("\"Errors\""))
        {
            return default;
        }

        return JsonConvert.DeserializeObject<TValue>(response);
    }

    public TValue GetData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers)
    {
        if (!string.IsNullOrEmpty(data))
        {
            // Non-empty data becomes an extra path segment; for example path /x with data 5 gives
            // /x/5.
            path = path + "/" + data;
        }

        return Send<TValue>("GET", host, path, null, headers);
    }

    public TValue DeleteData<TValue>(string host, string path, List<KeyValuePair<string, string>> headers)
    {
        return Send<TValue>("DELETE", host, path, null, headers);
    }

    internal static TValue Send<TValue>(string method, string host, string path, string body, List<KeyValuePair<string, string>> headers)
    {
        var response = SendRaw(method, BuildUrl(host, path), body, headers);
        if (string.IsNullOrEmpty(response))
        {
            return default;
        }

        return JsonConvert.DeserializeObject<TValue>(response);
    }

    private static string BuildUrl(string host, string path)
    {
        // No slash is added when either side already has one: host h with path /a gives h/a, and h
        // with a also gives h/a.
        if (host.EndsWith("/") || path.StartsWith("/"))
        {
            return host + path;
        }

        return host + "/" + path;
    }

    private static string SendRaw(string method, string url, string body, List<KeyValuePair<string, string>> headers)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method;
        request.Timeout = TimeoutMs;
        request.ReadWriteTimeout = TimeoutMs;
        request.ContinueTimeout = TimeoutMs;

        if (headers != null)
        {
            foreach (var header in headers)
            {
                request.Headers.Add(header.Key, header.Value);
            }
        }

        try
        {
            // Only a non-null body is written and marked as JSON; GET and DELETE pass null and
            // send no content.
            if (body != null)
            {
                request.ContentType = "application/json";
                using var writer = new StreamWriter(request.GetRequestStream());
                writer.Write(body);
            }

            using var response = request.GetResponse();
            using var stream = response.GetResponseStream();
            if (stream == null)
            {
                return string.Empty;
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            // The new exception keeps the original message, which SearchService.IsReady searches
            // for 404, and holds the original as InnerException.
            throw new Exception(ex.Message, ex);
        }
    }
}
