/*
 * Extension helpers that fill placeholders in an HTML email template in place and return the same
 * StringBuilder so calls can be chained. Visibility markers are replaced either with an inline
 * style that hides the element or with nothing, based on a parameter value or a condition. Date
 * ranges are shifted by minute offsets and formatted with the Russian culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    public static class EmailHtmlBuilderExtension
    {
        public static StringBuilder ReplaceWithHideFromParams(this StringBuilder htmlBuilder, string tmpName, string paramName, string dispalayName, IEnumerable<KeyValuePair<string, string>> parameters, out bool exists)
        {
            // When the key is absent, FirstOrDefault yields a default pair with a null Value, so a
            // missing key and an empty value both take the hiding branch.
            var meetingUrl = parameters.FirstOrDefault(x => x.Key == paramName);

            if (!string.IsNullOrEmpty(meetingUrl.Value))
            {
                htmlBuilder.Replace(tmpName, meetingUrl.Value);
                // Removing the marker leaves the element visible.
                htmlBuilder.Replace(dispalayName, string.Empty);
                exists = true;
            }
            else
            {
                htmlBuilder.Replace(dispalayName, @"style=""display: none""");
                exists = false;
            }

            return htmlBuilder;
        }

        public static StringBuilder ReplaceDateRange(this StringBuilder htmlBuilder, string tmpName, DateTime startDate, DateTime endDate, long timeZoneOffset, long timeZoneOffsetEnd, bool isAllDay)
        {
            var strDateStart = FormatDateTime(startDate, timeZoneOffset, isAllDay);
            var strDateEnd = FormatDateTime(endDate, timeZoneOffsetEnd, isAllDay);
            // The offset is in minutes; -330 gives 5 hours, 30 minutes and sign "-", rendered as
            // "UTC-05:30". The suffix uses only the start offset.
            var timeZoneTime = Math.Abs(timeZoneOffset) / 60;
            var timeZoneTmp = Math.Abs(timeZoneOffset) % 60;
            var timeZoneSign = timeZoneOffset < 0 ? "-" : "+";

            
            htmlBuilder.Replace(tmpName, $"{strDateStart} - {strDateEnd} (UTC{timeZoneSign}{timeZoneTime:00}:{timeZoneTmp:00})");
            
            return htmlBuilder;
        }

        public static string FormatDateTime(this DateTime date, long timeZoneOffset, bool isAllDay)
        {
            var culture = CultureInfo.CreateSpecificCulture("ru-RU");
            // 12:00 with an offset of 180 becomes 15:00.
            var emailDateTime = date.AddMinutes(timeZoneOffset);
            if (isAllDay)
            {
                // All-day dates drop the time, so they print as 00:00.
                emailDateTime = emailDateTime.Date;
            }
            return emailDateTime.ToString("dd MMM yyyy, HH:mm", culture);
        }

        public static StringBuilder Hide(this StringBuilder htmlBuilder, string displayName, Func<bool> conditions)
        {
            // True hides the element; false clears the marker so it shows.
            if (conditions())
            {
                htmlBuilder.Replace(displayName, @"style=""display: none""");
            }
            else
            {
                htmlBuilder.Replace(displayName, string.Empty);
            }

            return htmlBuilder;

        }
    }
}
