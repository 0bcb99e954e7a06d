/*
 * Builds the HTML bodies of event notification emails by filling placeholder markers of the form
 * {{name}} in fixed HTML fragments. EventNotifyTemplate describes an event as it is now.
 * ChangeEventNotifyTemplate also shows the previous name, time, place and description, struck
 * through, when the parameters carry them. Both methods stack the fragments in a StringBuilder,
 * separated by a spacer row, and fill in the placeholders. The result is placed into baseTemplate,
 * whose logo slot comes from EmailTemplatesHelper.EmailLogo. User text is HTML-encoded before
 * insertion, but the logo value and the date text are inserted as produced.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Text;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Services.Impl.Helpers;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Services.Impl.Emails    
{
    /// <summary>
    /// All state is static, read-only in practice, and shared by every call; each call builds its
    /// own StringBuilder, so calls do not interfere with each other.
    /// </summary>
    public static class EmailTemplateConstructor
    {
        /// <summary>
        /// Outer email frame of nested tables with fixed-height spacer cells, a centred column of
        /// 320 to 900 pixels and a white rounded panel. It carries exactly two markers, {{logo}}
        /// for the image source and {{content}}, which receives the assembled sections.
        /// </summary>
        private static string baseTemplate = 
            "<html><head>" + 
            "</head><body style=\"padding:0;Margin:0\">" + 
            "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\"><tbody>" +
            "<tr><td align=\"center\" bgcolor=\"#F8F8F8\" width=\"100%\">" + 
                "<table cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" border=\"0\"><tbody>" + 
                    "<tr><td align=\"center\">" + 
                        "<table align=\"center\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"max-width:900px; min-width:320px; width:90%\"><tbody>" +
                            "<tr><td align=\"left\">" + 
                                "<table align=\"center\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"90%\"><tbody>" + 
                                    "<tr><td align=\"left\">" + 
                                        "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\"><tbody><tr><td height=\"20\"></td></tr></tbody></table>" + 
                                        "<img src=\"{{logo}}\" border=\"0\" style=\"display:block; max-width:250px; max-height: 35px; \">" + 
                                        "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\"><tbody><tr><td height=\"20\"></td></tr></tbody></table>" + 
                                    "</td></tr>" + 
                                "</tbody></table>" + 
                            "</td></tr>" +
                            "<tr><td align=\"left\" bgcolor=\"#FFFFFF\" style=\"border-radius:24px\">" + 
                                "<table align=\"center\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"90%\"><tbody id=\"container\">" + 
                                    "<tr><td align=\"left\">" +
                                        "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\"><tbody><tr><td height=\"30\"></td></tr></tbody></table>" +
                                            "{{content}}" +
                                        "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\"><tbody><tr><td height=\"30\"></td></tr></tbody></table>" +
                                    "</td></tr>" + 
                                "</tbody></table>" + 
                            "</td></tr>" +
                        "</tbody></table>" + 
                        "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\"><tbody><tr><td height=\"40\"></td></tr></tbody></table>" +
                    "</td></tr>" + 
                "</tbody></table>" +
            "</td></tr>" + 
            "</tbody></table>" +
            "</body></html>";
        
        /// <summary>
        /// Time section used when only the current range is shown; {{eventtime}} is filled by
        /// ReplaceDateRange, not by Encode.
        /// </summary>
        private static string eventTimeTemplate = 
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">"  +
                "<strong>Время</strong><br/>" +
                "{{eventtime}}" + 
            "</div>";
        /// <summary>
        /// Time section for a changed event: the old range in a strikeout above the new one. It
        /// needs two ReplaceDateRange calls, one for each marker.
        /// </summary>
        private static string eventOldNewTimeTemplate =
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "<strong>Время</strong><br/>" +
                "<s>{{oldeventtime}}</s><br/>" +
                "{{eventtime}}" + 
            "</div>";
        private static string eventPlaceTemplate = 
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "<strong>Местоположение</strong><br/>" +
                "{{place}}" + 
            "</div>";
        private static string eventOldNewPlaceTemplate = 
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "<strong>Местоположение</strong><br/>" +
                "<s>{{oldplace}}</s><br/>" +
                "{{place}}" + 
            "</div>";
        /// <summary>
        /// Used when the event has no address now, so only the previous one is shown, struck
        /// through.
        /// </summary>
        private static string eventOldPlaceTemplate = 
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "<strong>Местоположение</strong><br/>" +
                "<s>{{oldplace}}</s>" + 
            "</div>";
        private static string eventDescriptionTemplate =
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "{{description}}" + 
            "</div>";
        private static string eventOldNewDescriptionTemplate =
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "<s>{{olddescription}}</s><br/>" +
                "{{description}}" + 
            "</div>";
        /// <summary>
        /// Holds the old description under the {{description}} marker, not {{olddescription}}, so
        /// the caller must fill it with the old value right after appending it.
        /// </summary>
        private static string eventOldDescriptionTemplate = 
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "<s>{{description}}</s>" + 
            "</div>";
        private static string eventMembersTemplate =
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:16px; line-height:20px; color:#333333\">" +
                "<strong>Гости</strong><br/>" +
                "{{members}}" +
            "</div>";
        /// <summary>
        /// Empty 30-pixel table row placed after every section as vertical spacing; it has no
        /// markers.
        /// </summary>
        private static string eventBreakTemplate = "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\"><tbody><tr><td height=\"30\"></td></tr></tbody></table>";
        private static string eventHeaderTemplate =
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:22px; line-height:30px; color:#333333\">" +
                "<strong>{{eventname}}</strong>" + 
            "</div>";
        /// <summary>
        /// Header for a renamed event: the old name in a strikeout above the new name.
        /// </summary>
        private static string eventOldNewHeaderTemplate =
            "<div style=\"font-family:-apple-system,'Segoe UI','Helvetica Neue',Helvetica,Roboto,Arial,sans-serif; font-size:22px; line-height:30px; color:#333333\">" +
                "<s><strong>{{oldeventname}}</strong></s><br/>" +
                "<strong>{{eventname}}</strong>" + 
            "</div>";

        /// <summary>
        /// HTML-encodes user text so that characters like &lt; and &amp; show as text; for example
        /// "A&amp;B" becomes "A&amp;amp;B".
        /// </summary>
        private static string Encode(string value)
        {
            return WebUtility.HtmlEncode(value);
        }

        /// <summary>
        /// Encodes each entry and joins them with &lt;br&gt;; for entries "owner - организатор" and
        /// "guest" the result is "owner - организатор&lt;br&gt;guest". An empty sequence gives an
        /// empty string.
        /// </summary>
        private static string JoinMembers(IEnumerable<string> members)
        {
            return string.Join("<br>", members.Select(m => WebUtility.HtmlEncode(m)));
        }

        /// <summary>
        /// Appends every section first and fills all markers at the end, so each Replace runs over
        /// the whole builder. Markers of sections that were not added are simply not found.
        /// model.StartDate and model.EndDate must have values, because .Value throws
        /// InvalidOperationException on null.
        /// </summary>
        public static string EventNotifyTemplate(IMessageSettingsService service, EventDataModel model, string ownerEmail, IEnumerable<string> participants)
        {
            var content = new StringBuilder();
            // Header and time are always present; the other sections depend on the model and
            // participants.
            content.AppendLine(eventHeaderTemplate).AppendLine(eventBreakTemplate).
                    AppendLine(eventTimeTemplate).AppendLine(eventBreakTemplate);
            // Location is left out entirely when the event has no address.
            if (!string.IsNullOrEmpty(model.Address))
            {
                content.AppendLine(eventPlaceTemplate).AppendLine(eventBreakTemplate);
            }

            var members = new List<string>();
            // The guest list, including the organizer line, is shown only when there are
            // participants; an owner with no participants gets no guest section.
            if (participants.FastAny())
            {
                // The owner line comes first and has the fixed organizer suffix appended; an empty
                // owner email only omits that line.
                if (!string.IsNullOrEmpty(ownerEmail))
                {
                    members.Add(ownerEmail + " - организатор");
                }
                members.AddRange(participants);               
                // Uses Append rather than AppendLine, so the spacer follows the members block on
                // the same line; this does not change how HTML renders.
                content.Append(eventMembersTemplate).AppendLine(eventBreakTemplate);
            }

            if (!string.IsNullOrEmpty(model.Description))
            {
                content.AppendLine(eventDescriptionTemplate).AppendLine(eventBreakTemplate);
            }

            // The date range goes through the ReplaceDateRange extension, with both dates, both
            // time-zone offsets and the all-day flag, treated as false when it is unset.
            var body = content.Replace("{{eventname}}", Encode(model.Name)).ReplaceDateRange("{{eventtime}}", model.StartDate.Value, model.EndDate.Value, model.StartTimeZoneOffset, model.EndTimeZoneOffset, model.IsAllDay.GetValueOrDefault()).
                Replace("{{description}}", Encode(model.Description)).
                Replace("{{place}}", Encode(model.Address)).Replace("{{members}}", JoinMembers(members)).
                ToString();
            // The logo is filled before the content is inserted, so a {{logo}} marker inside user
            // text stays as it is.
            return baseTemplate.Replace("{{logo}}", EmailTemplatesHelper.EmailLogo(service)).Replace("{{content}}", body);
        }

        /// <summary>
        /// Shows old values only when the matching original-value entry exists in parameters and is
        /// not empty; it does not compare old with new. Each section's markers are filled right
        /// after that section is appended, so the later Replace calls also run over text already
        /// inserted. A missing key gives a default KeyValuePair with a null Value, and for
        /// duplicate keys the first one wins.
        /// </summary>
        public static string ChangeEventNotifyTemplate(IMessageSettingsService service, EventDataModel model, string ownerEmail, IEnumerable<string> participants, IEnumerable<KeyValuePair<string, string>> parameters)
        {          
            var content = new StringBuilder();

            // An empty or missing original name selects the plain header; otherwise the old name
            // appears struck through above the new one.
            if (string.IsNullOrEmpty(parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventName).Value))
            {
                content.AppendLine(eventHeaderTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{eventname}}", Encode(model.Name));
            }
            else
            {
                content.AppendLine(eventOldNewHeaderTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{oldeventname}}", Encode(parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventName).Value)).
                    Replace("{{eventname}}", Encode(model.Name));
            }
            
            // Old dates arrive as strings and are parsed below.
            var oldStartDate = parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventStartDate);
            var oldEndDate = parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventEndDate);

            var newStartDate = model.StartDate.Value;
            var newEndDate = model.EndDate.Value;

            // Both old dates must be present and parse with DateTime.TryParse under the current
            // culture. If either fails, the email shows only the new range, as if the time had not
            // changed.
            if (!string.IsNullOrEmpty(oldStartDate.Value) && !string.IsNullOrEmpty(oldEndDate.Value) && 
                DateTime.TryParse(oldStartDate.Value, out var startDateTime) && DateTime.TryParse(oldEndDate.Value, out var endDateTime))
            {                
                // {{eventtime}} is not a substring of {{oldeventtime}}, so the first replacement
                // cannot touch the old marker. The old range reuses the model's current offsets
                // and all-day flag.
                content.AppendLine(eventOldNewTimeTemplate).AppendLine(eventBreakTemplate).
                    ReplaceDateRange("{{eventtime}}", newStartDate, newEndDate, model.StartTimeZoneOffset, model.EndTimeZoneOffset, model.IsAllDay.GetValueOrDefault()).
                    ReplaceDateRange("{{oldeventtime}}", startDateTime, endDateTime, model.StartTimeZoneOffset, model.EndTimeZoneOffset, model.IsAllDay.GetValueOrDefault());
            }
            else
            {
                content.AppendLine(eventTimeTemplate).AppendLine(eventBreakTemplate).
                    ReplaceDateRange("{{eventtime}}", newStartDate, newEndDate, model.StartTimeZoneOffset, model.EndTimeZoneOffset, model.IsAllDay.GetValueOrDefault());
            }

            // Location has three cases: old and new, new only, or otherwise the old address struck
            // through.
            var oldPlace = parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventAddress);
            // The old-and-new layout needs both values; an old address with no current one goes to
            // the final branch.
            if(!string.IsNullOrEmpty(oldPlace.Value) && !string.IsNullOrEmpty(model.Address))
            {
                content.AppendLine(eventOldNewPlaceTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{oldplace}}", Encode(oldPlace.Value)).
                    Replace("{{place}}", Encode(model.Address));
            }
            else if (!string.IsNullOrEmpty(model.Address))
            {
                content.AppendLine(eventPlaceTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{place}}", Encode(model.Address));
            }
            else
            {
                // This branch is also reached when neither address exists. The location heading is
                // then still emitted, with nothing inside the strikeout, unlike
                // EventNotifyTemplate, which omits the section.
                content.AppendLine(eventOldPlaceTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{oldplace}}", Encode(oldPlace.Value));
            }

            var members = new List<string>();
            // Same guest-list rules as EventNotifyTemplate: the owner line first, then the
            // participants, each HTML-encoded.
            if (participants.FastAny())
            {
                if (!string.IsNullOrEmpty(ownerEmail))
                {
                    members.Add(ownerEmail + " - организатор");
                }
                members.AddRange(participants);
                content.Append(eventMembersTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{members}}", JoinMembers(members));
            }
            // Description uses the same three cases as location, keyed on the original-description
            // parameter.
            var oldDescription = parameters.FirstOrDefault(x => x.Key == EventNotificationParameters.OriginalEventDescription);
            if(!string.IsNullOrEmpty(oldDescription.Value) && !string.IsNullOrEmpty(model.Description))
            {
                content.AppendLine(eventOldNewDescriptionTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{olddescription}}", Encode(oldDescription.Value)).
                    Replace("{{description}}", Encode(model.Description));
            }
            else if (!string.IsNullOrEmpty(model.Description))
            {
                content.AppendLine(eventDescriptionTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{description}}", Encode(model.Description));
            }
            else
            {
                // Fills {{description}} with the old text because eventOldDescriptionTemplate
                // reuses that marker. When there is no old description either, an empty strikeout
                // block is emitted.
                content.AppendLine(eventOldDescriptionTemplate).AppendLine(eventBreakTemplate).
                    Replace("{{description}}", Encode(oldDescription.Value));
            }

            // The logo is filled before the built content is inserted into the frame, as in
            // EventNotifyTemplate.
            return baseTemplate.Replace("{{logo}}", EmailTemplatesHelper.EmailLogo(service)).Replace("{{content}}", content.ToString()).ToString();
        }        
    }
}
