using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    /// <summary>
    /// The CalDAV exchange behind CalDavController: GetActionResult answers first (null lets the
    /// request through), the others answer each DAV method.
    /// </summary>
    public interface ICalDavLocalService
    {
        ActionResult GetActionResult(User user);

        ActionResult OptionsData(HttpRequest request, User user);

        ActionResult PropFindData(string id, HttpRequest request, User user);

        ActionResult PropFindDataCalendars(HttpRequest request, User user);

        ActionResult ReportData(string id, HttpRequest request, User user);

        ActionResult DeleteData(string id, string uid, User user, ApiContext context);

        ActionResult PutData(string id, string uid, HttpRequest request, User user);

        ActionResult PutDataEvent(string uid, HttpRequest request, User user);

        ActionResult MakeCalendar(string id, HttpRequest request, User user);

        /// <summary>
        /// GET writes the event or calendar to the response.
        /// </summary>
        ActionResult Get(string id, string uid, HttpResponse response, User user);

        bool DisallowMakeCalendar { get; }
    }
}
