/*
 * Projects notification data models into API notification models field by field. The returned
 * sequence is deferred, so each enumeration maps again, while a null source throws at once from
 * Select.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Services.Impl.Notifications;

namespace TORTELIO.Storage.Server.Api.Host.Models
{
    public static class NotificationMappings
    {
        public static IEnumerable<NotificationModel> ToNotificationModels(this IEnumerable<NotificationDataModel> items)
        {
            return items.Select(x => new NotificationModel
            {
                Id = x.Id,
                Title = x.Title,
                Text = x.Text,
                Message = x.Message,
                Type = x.Type,
                State = x.State,
                StartDate = x.StartDate,
                EndDate = x.EndDate,
                Timestamp = x.Timestamp
            });
        }
    }
}
