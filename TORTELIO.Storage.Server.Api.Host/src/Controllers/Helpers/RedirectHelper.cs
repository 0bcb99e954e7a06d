/*
 * Turns a URL into a small HTML page whose script calls window.location.replace. The page is sent
 * as a 200 text/html ContentResult instead of an HTTP redirect status.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc;


namespace TORTELIO.Storage.Server.Api.Host.Controllers.Helpers
{
    public static class RedirectHelper
    {
        private static string _html =
            "<html><body><form><div></div></form><script>window.location.replace(\"{0}\"); </script></body></html>";

        public static ContentResult GetRedirect(this string url)
        {
            // The URL is JavaScript-encoded before it is placed inside the quoted string literal,
            // and a null URL formats as an empty string.
            var result = new ContentResult
            {
                Content = string.Format(_html, url == null ? null : JavaScriptEncoder.Default.Encode(url)),
                ContentType = "text/html",
                StatusCode = 200
            };

            return result;
        }
    }
}
