/*
 * Keeps drafts that are still being edited in an in-memory cache keyed by message id and writes
 * them to the Drafts folder through the email service later, once they have been idle long enough.
 * A background thread started in the constructor checks the cache every ten seconds and saves the
 * entries that have expired. Request calls share the cache with that thread under a lock.
 * SaveDraft writes straight to storage when the edit ends, when the message is new or when it
 * brings new attachments. Send drops any cached copy, saves the message to the Sending folder and
 * publishes it on the bus; Dispose stops the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Internal;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// A pending draft and the user it belongs to. ModifyingTime starts equal to AddingTime and
    /// moves forward on each cached update; Heartbeat compares it with the timeout.
    /// </summary>
    internal class DraftCacheItem
    {
        public DraftCacheItem(EmailMessage message, User user, DateTime addingTime)
        {
            Message = message;
            User = user;
            AddingTime = addingTime;
            ModifyingTime = addingTime;
        }

        public EmailMessage Message { get; set; }

        public User User { get; }

        public DateTime AddingTime { get; }

        public DateTime ModifyingTime { get; set; }
    }

    public class EmailDratfsService: IEmailDraftsService, IDisposable
    {
        private readonly IEmailService _emailService;
        private readonly ISystemClock _clock;
        private readonly ISessionProvider _sessionProvider;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ILocalLogger _localLogger;

        /// <summary>
        /// Keyed by message id and shared by request threads and the background job, so every
        /// access takes a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<long, DraftCacheItem> _draftsCache = new Dictionary<long, DraftCacheItem>(256); 
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly Thread _job;
        /// <summary>
        /// Seconds a cached draft may stay unchanged before Heartbeat saves it.
        /// </summary>
        private int _draftsCacheTimeout = 120;
        /// <summary>
        /// Milliseconds the job waits between Heartbeat calls.
        /// </summary>
        private int _heartbeatInterval = 10000;
        
        public EmailDratfsService(
            IEmailService emailService,
            ISystemClock clock, 
            ISessionProvider sessionProvider, 
            ISingleRmqBus singleRmqBus, 
            ILocalLogger localLogger)
        {
            _emailService = emailService;
            _clock = clock;
            _sessionProvider = sessionProvider;
            _singleRmqBus = singleRmqBus;
            _localLogger = localLogger;
            // Starting the thread here means idle drafts are flushed as soon as the service
            // exists; it runs until Dispose sets _stop.
            _job = new Thread(Job);
            _job.Start();
        }

        /// <summary>
        /// Attachments with Id 0 have not been stored yet. Example: an existing draft 42 with no
        /// new attachments and endEdit false is only cached, and reaches storage about two minutes
        /// after its last change.
        /// </summary>
        public EmailMessage SaveDraft (EmailMessage message, User user, bool endEdit)
        {
            // A draft saved without an attachment list keeps the attachments it has.
            var attachments = (message.Attachments ?? new List<EmailMessageAttachment>()).Where(x => x.Id == 0).ToList();
            // New messages and new attachments go to storage at once, unlike the plain-edit branch
            // below.
            if (message.Id == 0 || attachments.Count > 0)
            {
                // Removing the entry before saving keeps Heartbeat from later writing an older
                // cached copy over this save.
                if (endEdit)
                    RemoveDraftFromCache(message.Id);
                using (var context = _sessionProvider.Get())
                {
                    _emailService.Save(message, user, EmailFolderType.Drafts, context);
                    // The cached entry is stored under the Id the message has after Save.
                    if (!endEdit)
                        StoreDraftToCache(message, user);
                }
            }
            else
            {
                if (endEdit)
                {
                    RemoveDraftFromCache(message.Id);
                    using (var context = _sessionProvider.Get())
                    {
                        _emailService.Save(message, user, EmailFolderType.Drafts, context);
                    }
                }
                else
                    StoreDraftToCache(message, user);
            }

            return message;
        }

        /// <summary>
        /// Removing the cached draft keeps Heartbeat from saving it back into Drafts after it has
        /// moved to Sending. Only messages with a positive Id are looked up.
        /// </summary>
        public EmailMessage Send (EmailMessage message, User user)
        {
            if (message.Id > 0)
                RemoveDraftFromCache(message.Id);

            using (var context = _sessionProvider.Get())
            {
                _emailService.Save(message, user, EmailFolderType.Sending, context);
                // Clearing after the save means the published message and the returned message
                // carry no attachment entries. This also empties the caller's list.
                message.Attachments?.Clear();
                _singleRmqBus.Publish(new SendEmailImapMessage
                {
                    User = user,
                    Message = message
                });
                return message;
            }
        }

        /// <summary>
        /// Setting the event wakes the job's WaitOne at once, so it exits without another
        /// Heartbeat; the join waits at most one minute.
        /// </summary>
        public void Dispose()
        {
            _stop.Set();
            _job.Join(new TimeSpan(0,1,0));
        }

        /// <summary>
        /// An existing entry keeps its first message object, user and AddingTime; only the editable
        /// fields are copied over and ModifyingTime is refreshed. A new entry gets the current time
        /// for both times.
        /// </summary>
        private void StoreDraftToCache(EmailMessage message, User user)
        {
            lock (_draftsCache)
            {
                if (_draftsCache.TryGetValue(message.Id, out var draftCacheItem))
                {
                    draftCacheItem.ModifyingTime = _clock.UtcNow.UtcDateTime;
                    draftCacheItem.Message.Subject = message.Subject;
                    draftCacheItem.Message.Attachments = message.Attachments;
                    draftCacheItem.Message.Bcc = message.Bcc;
                    draftCacheItem.Message.Cc = message.Cc;
                    draftCacheItem.Message.Body = message.Body;
                    draftCacheItem.Message.Important = message.Important;
                    draftCacheItem.Message.HtmlBody = message.HtmlBody;
                    draftCacheItem.Message.Labels = message.Labels;
                    draftCacheItem.Message.To = message.To;
                }
                else
                {
                    _draftsCache.Add(message.Id, new DraftCacheItem(message, user, _clock.UtcNow.UtcDateTime));
                }
            }
        }

        private void RemoveDraftFromCache(long id)
        {
            lock (_draftsCache)
            {
                _draftsCache.Remove(id);
            }
        }

        /// <summary>
        /// Expired entries are collected under the lock and saved after it is released, so slow
        /// storage writes do not block SaveDraft or Send.
        /// </summary>
        private void Heartbeat()
        {
            var timeOutDrafts = new List <(EmailMessage, User)> ();
            lock (_draftsCache)
            {
                // Despite its name, this is the cutoff: the current time minus the timeout.
                var now = _clock.UtcNow.UtcDateTime.AddSeconds(-_draftsCacheTimeout);
                foreach (var item in _draftsCache)
                {
                    // Entries are flushed once their last change is older than the timeout. An
                    // entry last changed
                    // at 12:00:00 is flushed on the first tick after 12:02:00, which is at most
                    // about ten seconds later.
                    if (item.Value.ModifyingTime < now)
                    {
                        _localLogger.Debug("remove draft from cache");
                        _draftsCache.Remove(item.Key);
                        timeOutDrafts.Add((item.Value.Message, item.Value.User));
                    }
                }
            }

            if (timeOutDrafts.Count > 0)
            {
                using (var context = _sessionProvider.Get())
                {
                    foreach (var draft in timeOutDrafts)
                    {
                        var (message, user) = draft;
                        // Each draft is saved separately, so one failure does not stop the rest. A
                        // draft that fails is already out of the cache and is only logged.
                        try
                        {
                            _emailService.Save(message, user, EmailFolderType.Drafts, context);
                        }
                        catch (Exception e)
                        {
                            _localLogger.Error(e.Message, e);
                        }
                    }
                }
            }
        }

        private void Job(object state)
        {
            while (true)
            {
                // WaitOne returns true when Dispose sets the event and false when the interval
                // runs out, so each timeout leads to one Heartbeat.
                if (_stop.WaitOne(_heartbeatInterval))
                    break;
                Heartbeat();
            }
        }
    }
}
