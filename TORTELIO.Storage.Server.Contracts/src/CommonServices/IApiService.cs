/*
 * Three calls that take a host, a path and a data string, plus optional headers that default to
 * null; the generic forms return a TValue and the other returns a string.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.CommonServices
{
    public interface IApiService
    {
        string PostData (string host, string path, string data, List<KeyValuePair<string, string>> headers = null);
        TValue PostData<TValue> (string host, string path, string data, List<KeyValuePair<string, string>> headers = null);
        TValue GetData<TValue> (string host, string path, string data, List<KeyValuePair<string, string>> headers = null);
    }
}
