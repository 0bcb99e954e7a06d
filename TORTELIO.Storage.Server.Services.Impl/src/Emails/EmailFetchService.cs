using System;
using System.Collections.Generic;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events;
using EmailFolder = TORTELIO.Storage.Server.Contracts.Entities.Email.EmailFolder;

namespace TORTELIO.Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// Brings the store in step with the IMAP server: new messages are stored (but not those
    /// revoked by their sender), messages gone from the server are removed, read and flagged marks
    /// follow the server. A folder whose UIDVALIDITY changed is fetched anew. A received calendar
    /// invitation is handed to the invitations.
    /// </summary>
    public sealed class EmailFetchService : IEmailFetchService
    {
        private readonly IUserEmailRepository _userEmailRepository;
        private readonly IUserRepository _userRepository;
        private readonly IEmailFolderRepository _emailFolderRepository;
        private readonly IEmailMessageRepository _emailMessageRepository;
        private readonly IEmailFolderService _emailFolderService;
        private readonly IEventInvitationService _eventInvitationService;
        private readonly ILocalLogger _localLogger;

        public EmailFetchService(IUserEmailRepository userEmailRepository, IUserRepository userRepository,
            IEmailFolderRepository emailFolderRepository, IEmailMessageRepository emailMessageRepository,
            IEmailFolderService emailFolderService, IEventInvitationService eventInvitationService, ILocalLogger localLogger)
        {
            _userEmailRepository = userEmailRepository;
            _userRepository = userRepository;
            _emailFolderRepository = emailFolderRepository;
            _emailMessageRepository = emailMessageRepository;
            _emailFolderService = emailFolderService;
            _eventInvitationService = eventInvitationService;
            _localLogger = localLogger;
        }

        public void FetchMailBox(long emailBoxId)
        {
            var mailbox = _userEmailRepository.GetById(emailBoxId);
            var user = mailbox == null ? null : _userRepository.Get(mailbox.UserId);
            if (user == null)
            {
                _localLogger.Warn($"Mailbox not found {emailBoxId}");
                return;
            }

            using var client = _emailFolderService.GetClient(mailbox);
            if (client == null)
                return;

            _emailFolderService.RefreshMailBoxFolders(user, mailbox, client);
            foreach (var folder in _emailFolderRepository.GetByEmailId(mailbox.Id).Where(x => x.Type != EmailFolderType.Outbox))
            {
                Fetch(client, mailbox, folder, user);
            }
        }

        public void RefreshMessagesInFolder(GetEmailMessageRequest request)
        {
            var folder = _emailFolderRepository.Get(request.FolderId ?? 0);
            var user = folder == null ? null : _userRepository.Get(folder.OwnerId);
            var mailbox = user == null ? null : _emailFolderService.GetUserEmail(user, folder);
            if (mailbox == null)
                return;

            using var client = _emailFolderService.GetClient(mailbox);
            if (client != null)
                Fetch(client, mailbox, folder, user);
        }

        private void Fetch(ImapClient client, UserEmail mailbox, EmailFolder folder, User user)
        {
            var imapFolder = _emailFolderService.GetIMailFolder(client, mailbox, folder.ExternalId);
            if (imapFolder == null)
                return;

            imapFolder.Open(FolderAccess.ReadOnly);
            var stored = _emailMessageRepository.GetExternalIds(folder.Id);
            if (folder.UidValidity != 0 && folder.UidValidity != imapFolder.UidValidity && stored.Any())
            {
                _emailMessageRepository.Delete(stored.Values.Select(x => x.Id).ToList());
                stored.Clear();
            }

            var onServer = imapFolder.Count == 0
                ? new Dictionary<long, IMessageSummary>()
                : imapFolder.Fetch(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Size)
                    .ToDictionary(x => (long)x.UniqueId.Id);

            var gone = stored.Where(x => !onServer.ContainsKey(x.Key)).Select(x => x.Value.Id).ToList();
            if (gone.Any())
                _emailMessageRepository.Delete(gone);

            var known = stored.Where(x => onServer.ContainsKey(x.Key)).Select(x => new ShortEmailMessage
            {
                Id = x.Value.Id,
                WasRead = onServer[x.Key].Flags?.HasFlag(MessageFlags.Seen) == true,
                Important = onServer[x.Key].Flags?.HasFlag(MessageFlags.Flagged) == true
            }).ToList();
            if (known.Any())
                _emailMessageRepository.Update(known);

            var invites = new List<Tuple<EmailMessage, string>>();
            var messages = new List<EmailMessage>();
            foreach (var summary in onServer.Values.Where(x => !stored.ContainsKey(x.UniqueId.Id)))
            {
                var mime = imapFolder.GetMessage(summary.UniqueId);
                var message = Map(mime, summary, folder, user);
                messages.Add(message);
                var calendar = mime.BodyParts.OfType<TextPart>().FirstOrDefault(x => x.ContentType.IsMimeType("text", "calendar"));
                if (calendar != null)
                    invites.Add(Tuple.Create(message, calendar.Text));
            }

            var revoked = _emailMessageRepository.IsRevoked(messages.Select(x => x.MessageId).Where(x => x != null).ToList());
            messages = messages.Where(x => x.MessageId == null || !revoked.Contains(x.MessageId)).ToList();
            if (messages.Any())
                _emailMessageRepository.Save(messages);

            foreach (var invite in invites.Where(x => x.Item1.Id > 0))
            {
                try
                {
                    _eventInvitationService.ProcessInputInvite(invite.Item1, user, invite.Item2);
                }
                catch (Exception ex)
                {
                    _localLogger.Error($"Invitation of message {invite.Item1.Id} not read: {ex.Message}", ex);
                }
            }

            folder.UidValidity = imapFolder.UidValidity;
            folder.UidNext = imapFolder.UidNext?.Id ?? 0;
            _emailFolderRepository.UpdateFetchInfo(folder);
        }

        private static EmailMessage Map(MimeMessage mime, IMessageSummary summary, EmailFolder folder, User user)
        {
            var from = mime.From.Mailboxes.FirstOrDefault();
            var attachments = mime.BodyParts.OfType<MimePart>().Where(x => x.FileName != null).Select(x => new EmailMessageAttachment
            {
                FileName = x.FileName,
                MimeType = x.ContentType.MimeType,
                ContentType = x.ContentType.ToString(),
                Cid = x.ContentId,
                OwnerId = user.Id
            }).ToList();

            return new EmailMessage
            {
                Uid = summary.UniqueId.Id,
                FolderId = folder.Id,
                OwnerId = user.Id,
                Subject = mime.Subject,
                From = from == null ? null : new EmailMessageAddress { Name = from.Name, Address = from.Address },
                To = mime.To.Select(x => x.ToString()).ToList(),
                Cc = mime.Cc.Select(x => x.ToString()).ToList(),
                Bcc = mime.Bcc.Select(x => x.ToString()).ToList(),
                Body = mime.TextBody,
                HtmlBody = mime.HtmlBody,
                Date = mime.Date.UtcDateTime,
                Size = summary.Size ?? 0,
                MessageId = mime.MessageId,
                WasRead = summary.Flags?.HasFlag(MessageFlags.Seen) == true,
                Important = summary.Flags?.HasFlag(MessageFlags.Flagged) == true,
                WasSent = folder.Type == EmailFolderType.Sent,
                HasAttachments = attachments.Any(),
                Attachments = attachments
            };
        }
    }
}
