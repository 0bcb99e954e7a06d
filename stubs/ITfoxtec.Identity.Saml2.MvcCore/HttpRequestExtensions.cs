// Stand-in for ITfoxtec.Identity.Saml2.MvcCore: an ASP.NET Core request as the SAML bindings read it.
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.Extensions.Primitives;

namespace ITfoxtec.Identity.Saml2.MvcCore
{
    public static class HttpRequestExtensions
    {
        public static Http.HttpRequest ToGenericHttpRequest(this Microsoft.AspNetCore.Http.HttpRequest request)
        {
            return new Http.HttpRequest
            {
                Method = request.Method,
                QueryString = request.QueryString.Value,
                Query = ToCollection(request.Query),
                Form = request.HasFormContentType ? ToCollection(request.Form) : null
            };
        }

        private static NameValueCollection ToCollection(IEnumerable<KeyValuePair<string, StringValues>> items)
        {
            var result = new NameValueCollection();
            foreach (var item in items)
            {
                foreach (var value in item.Value)
                {
                    result.Add(item.Key, value);
                }
            }

            return result;
        }
    }
}
