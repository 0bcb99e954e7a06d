/*
 * Handles calendar invitations that arrive by mail and the user's answers to them.
 * ProcessInputInvite parses the attached iCalendar text, saves a REQUEST as an event in the user's
 * main calendar, and records an invite row tied to the message. Accept, Decline, Tentative and
 * Counter later find that row through GetInvite, which also checks that the message belongs to the
 * user. An answer saves attendance when the row points to an event, then builds a one-event
 * calendar and publishes it to the bus as a mail from the user's first mailbox to the organizer.
 * SendInvite works the other way: it queues one invitation mail for each distinct participant
 * address of a saved event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CalDav.Server.Contracts;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.Emails;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using IcalAttendee = Ical.Net.DataTypes.Attendee;
using IcalCalendar = Ical.Net.Calendar;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// Invitations by e-mail. A received invitation (an iCalendar REQUEST) puts the event into the
    /// user's main calendar and ties it to the message; the user's answer is stored as attendance
    /// and goes back to the organizer as an iCalendar REPLY (COUNTER for a new time) through the
    /// bus. The participants of a saved event get the invitation mail through the bus.
    /// </summary>
    public sealed class EventInvitationService : IEventInvitationService
    {
        /// <summary>
        /// The iTIP methods in the order their numbers are stored (CANCEL is 4).
        /// </summary>
        private static readonly string[] Methods = { "PUBLISH", "REQUEST", "REPLY", "ADD", "CANCEL", "REFRESH", "COUNTER", "DECLINECOUNTER" };

        private readonly IEventEmailInviteRepository _inviteRepository;
        private readonly IEmailMessageRepository _emailMessageRepository;
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly IContactRepository _contactRepository;
        private readonly IEventService _eventService;
        private readonly ICalendarService _calendarService;
        private readonly ICalDavMapperService _calDavMapperService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IRabbitMqService _mqService;

        public EventInvitationService(IEventEmailInviteRepository inviteRepository, IEmailMessageRepository emailMessageRepository,
            IUserEmailRepository userEmailRepository, IContactRepository contactRepository, IEventService eventService,
            ICalendarService calendarService, ICalDavMapperService calDavMapperService, IMessageSettingsService messageSettingsService,
            IRabbitMqService mqService)
        {
            _inviteRepository = inviteRepository;
            _emailMessageRepository = emailMessageRepository;
            _userEmailRepository = userEmailRepository;
            _contactRepository = contactRepository;
            _eventService = eventService;
            _calendarService = calendarService;
            _calDavMapperService = calDavMapperService;
            _messageSettingsService = messageSettingsService;
            _mqService = mqService;
        }

        /// <summary>
        /// Only the first event of the body is used, and nothing is recorded when the body has
        /// none, so a mail without an event leaves no invite row.
        /// </summary>
        public void ProcessInputInvite(EmailMessage message, User user, string calDavBody)
        {
            var ical = IcalCalendar.Load(calDavBody);
            var item = ical?.Events.FirstOrDefault();
            if (item == null)
                return;

            // The stored method is the index in Methods. A missing METHOD counts as REQUEST, and
            // "Reply" is upper-cased and stored as 2. A name not in the table gives -1, which is
            // stored as it is.
            var method = Array.IndexOf(Methods, (ical.Method ?? "REQUEST").ToUpperInvariant());
            // This stays 0 unless the invite is a REQUEST. Answer reads 0 as having no event to
            // record attendance on, so replies to other methods only send the mail.
            var eventId = 0L;
            if (method == 1)
            {
                // The same body is read again with the CalDav serializer, because the mapper takes
                // that event type and not the Ical.Net one.
                var dav = new CalendarSerializer().Deserialize<CalendarDav>(new MemoryStream(Encoding.UTF8.GetBytes(calDavBody))).Events.First();
                // A received invitation always goes into the main calendar, which is created the
                // first time one is needed.
                var calendar = _calendarService.GetMain(user) ?? _calendarService.AddMainCalendar(user);
                var request = _calDavMapperService.MapEvent(dav, calendar, user);
                // The invitation's own attendee contacts are dropped, so saving it adds no
                // address-book contacts or participants on the user's behalf.
                request.Event.Details.ParticipantContacts = null;
                eventId = _eventService.Save(request).Id;
            }

            // The outdating of earlier rows for this uid and sequence runs before the insert, so
            // the new row is not among the rows it marks.
            _inviteRepository.MarkAsOutdated(user.Id, item.Uid, item.Sequence);
            _inviteRepository.Insert(new EventEmailInvite
            {
                MessageId = message.Id,
                OwnerId = user.Id,
                Uid = item.Uid,
                Sequence = item.Sequence,
                Method = method,
                EventDetailId = eventId,
                Status = InviteItemStatus.New,
                CalDavBody = calDavBody
            });
        }

        public void Accept(User user, long messageId)
        {
            Answer(user, messageId, AttendingType.WillVisit, "ACCEPTED");
        }

        public void Decline(User user, long messageId)
        {
            Answer(user, messageId, AttendingType.NotVisit, "DECLINED");
        }

        public void Tentative(User user, long messageId)
        {
            Answer(user, messageId, AttendingType.Maybe, "TENTATIVE");
        }

        /// <summary>
        /// A counter proposal leaves attendance unchanged. It only sends a COUNTER with
        /// NEEDS-ACTION and the proposed times.
        /// </summary>
        public void Counter(User user, int messageId, EventCounterData dt)
        {
            var invite = GetInvite(messageId, user);
            Reply(user, invite, "NEEDS-ACTION", "COUNTER", dt);
        }

        public EventDataModel GetEventDetail(long messageId, User user)
        {
            var invite = GetInvite(messageId, user);
            // The rights check in the event service still applies, so an invite whose
            // EventDetailId is 0 fails there instead of returning an empty result.
            return _eventService.Get(new GetEventRequest { EventId = invite.EventDetailId, User = user }).FirstOrDefault();
        }

        public void SendInvite(User user, Event @event)
        {
            // Only contact participants are mailed. Role participants have no address and are
            // skipped.
            var contactIds = @event.Details.Participants.Where(x => x.EntityType == EntityTypes.Contact).Select(x => x.EntityId).ToList();
            // Addresses compare without case, so two spellings that differ only in case get one
            // mail, and the sender's own address never gets one.
            var emails = _contactRepository.Get(contactIds).Select(x => x.Email)
                .Where(x => !string.IsNullOrWhiteSpace(x) && !string.Equals(x, user.Email, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (!emails.Any())
                return;

            var model = @event.Map();
            // One HTML body is built with the full recipient list and sent unchanged to every
            // recipient.
            var html = EmailTemplateConstructor.EventNotifyTemplate(_messageSettingsService, model, user.Email, emails);
            // The subject template falls back to "{{name}}", which becomes just the event name.
            var subject = _messageSettingsService.GetDefault("Notification.EventInvite.Subject", "{{name}}").Replace("{{name}}", model.Name);
            foreach (var email in emails)
            {
                _mqService.Send(new SendEmailMessage { ToEmail = email, Subject = subject, HtmlBody = html, TextBody = model.Name });
            }
        }

        private void Answer(User user, long messageId, AttendingType type, string status)
        {
            var invite = GetInvite(messageId, user);
            if (invite.EventDetailId > 0)
            {
                // When the user has no contact, 0 is passed here. SaveAttending then still
                // replaces it with user.ContactId when there is one.
                _eventService.SaveAttending(new EventAttending { EventId = invite.EventDetailId, ContactId = user.ContactId ?? 0, Type = type }, user);
            }

            Reply(user, invite, status, "REPLY", null);
        }

        private EventEmailInvite GetInvite(long messageId, User user)
        {
            var message = _emailMessageRepository.Get(new List<long> { messageId }).FirstOrDefault();
            // A missing message and a message owned by someone else both give a null invite, so
            // both end in the same NotFound error.
            var invite = message?.OwnerId == user.Id ? _inviteRepository.GetInviteByMessage(messageId, null) : null;
            return invite ?? throw new ApiException(ApiStatusCode.NotFound, $"Invitation not found {messageId}");
        }

        /// <summary>
        /// Answers the organizer from the user's mailbox; without an organizer or a mailbox there
        /// is no one to answer to, and only the attendance stays.
        /// </summary>
        private void Reply(User user, EventEmailInvite invite, string status, string method, EventCounterData counter)
        {
            // A null body is parsed as empty text, which has no event, and then the reply is
            // skipped.
            var item = IcalCalendar.Load(invite.CalDavBody ?? string.Empty)?.Events.FirstOrDefault();
            // The reply always goes from the first mailbox the repository returns for the user.
            var mailbox = _userEmailRepository.GetByUserId(user.Id).FirstOrDefault();
            var organizer = item?.Organizer?.Value;
            if (organizer == null || mailbox == null)
                return;

            // The reply keeps the invite's uid and sequence, so it answers exactly the version
            // that was received.
            var reply = new CalendarEvent
            {
                Uid = item.Uid,
                Sequence = item.Sequence,
                Summary = item.Summary,
                DtStart = counter?.StartTime != null ? new CalDateTime(counter.StartTime.Value.ToUniversalTime(), CalDateTime.UtcTzId) : item.DtStart,
                DtEnd = counter?.EndTime != null ? new CalDateTime(counter.EndTime.Value.ToUniversalTime(), CalDateTime.UtcTzId) : item.DtEnd,
                Organizer = item.Organizer
            };
            // The user is the only attendee, carrying the answer status.
            reply.Attendees.Add(new IcalAttendee("mailto:" + mailbox.Email) { ParticipationStatus = status, CommonName = user.Contact?.FullName });
            var ical = new IcalCalendar { Method = method };
            ical.Events.Add(reply);

            // The full Ical.Net serializer is used here, not the CalDav one from
            // ProcessInputInvite.
            var text = new Ical.Net.Serialization.CalendarSerializer().SerializeToString(ical);
            _mqService.Publish(new SendEmailImapMessage
            {
                User = user,
                Message = new EmailMessage
                {
                    From = new EmailMessageAddress { Address = mailbox.Email, Name = user.Contact?.FullName },
                    To = new List<string> { organizer.UserInfo + "@" + organizer.Host },
                    Subject = $"{status}: {item.Summary}",
                    Body = $"{status}: {item.Summary}",
                    Attachments = new List<EmailMessageAttachment>
                    {
                        new EmailMessageAttachment
                        {
                            FileName = "invite.ics",
                            MimeType = "text/calendar",
                            ContentType = $"text/calendar; method={method}",
                            Base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text))
                        }
                    }
                }
            });
        }
    }
}
