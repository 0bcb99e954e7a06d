/*
 * HTTP transport that SearchService uses for every server call. A caller may pass its own
 * implementation; a null headers argument means no headers are added.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Rest
{
    public interface ICallWebApiService
    {
        string PostData(string host, string path, string data, List<KeyValuePair<string, string>> headers = null);
        TValue PostData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers = null);
        TValue GetData<TValue>(string host, string path, string data, List<KeyValuePair<string, string>> headers = null);
    }
}
