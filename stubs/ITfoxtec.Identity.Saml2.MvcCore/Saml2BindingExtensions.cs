// Stand-in for ITfoxtec.Identity.Saml2.MvcCore: a bound SAML message as the MVC result that sends it.
using Microsoft.AspNetCore.Mvc;

namespace ITfoxtec.Identity.Saml2.MvcCore
{
    public static class Saml2BindingExtensions
    {
        /// <summary>The auto-submitting HTML form of the POST binding.</summary>
        public static IActionResult ToActionResult(this Saml2PostBinding binding)
        {
            return new ContentResult { Content = binding.PostContent, ContentType = "text/html; charset=utf-8", StatusCode = 200 };
        }

        /// <summary>A redirect to the message URL of the Redirect binding.</summary>
        public static IActionResult ToActionResult(this Saml2RedirectBinding binding)
        {
            return new RedirectResult(binding.RedirectLocation.OriginalString);
        }
    }
}
