/*
 * HTTP helper through which SearchService sends every request; CallWebApiService skips null
 * headers.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest;

public interface ICallWebApiService
{
    string PostData(
        string host,
        string path,
        string data,
        List<KeyValuePair<string, string>> headers = null);

    TValue PostData<TValue>(
        string host,
        string path,
        string data,
        List<KeyValuePair<string, string>> headers = null);

    TValue GetData<TValue>(
        string host,
        string path,
        string data,
        List<KeyValuePair<string, string>> headers = null);

    /// <summary>
    /// This default body calls CallWebApiService.Send directly, so an implementation without its
    /// own DeleteData still sends a real DELETE request.
    /// </summary>
    public TValue DeleteData<TValue>(
        string host,
        string path,
        List<KeyValuePair<string, string>> headers = null)
    {
        return CallWebApiService.Send<TValue>("DELETE", host, path, null, headers);
    }
}
