/*
 * Tests mailbox linking, message fetch, moves and flags, and drafts against the shared mail host,
 * which offers one known mailbox and creates IMAP folders on demand. RefreshMessagesInFolder syncs
 * a folder from the server, and GetMessages reads the stored copy, so each check of server-side
 * state first refreshes the folders involved. Users from NewMailUser already see the mailbox's
 * folders. Users from plain NewUser, or a second NewMailUser, serve as strangers in the access
 * checks.
 */
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Services.Mail.Tests;

[Collection("mail")]
public sealed class MailboxTests
{
    readonly MailHost _host;
    readonly IEmailService _emails;
    readonly IEmailFolderService _folders;

    /// <summary>
    /// Resolves the two services every test uses once, from the host.
    /// </summary>
    public MailboxTests(MailHost host)
    {
        _host = host;
        _emails = host.Get<IEmailService>();
        _folders = host.Get<IEmailFolderService>();
    }

    [Fact]
    public void Mailbox_links_with_its_own_password_only_and_brings_its_folders()
    {
        var user = _host.NewUser();
        _host.NewServer(user.CustomerId);

        // A wrong password is refused with BadRequest and an address on an unknown domain with
        // NotFound. Neither attempt leaves a mailbox linked.
        var wrong = Assert.Throws<ApiException>(() => _emails.SaveExists(new UserEmail { Email = MailHost.Mailbox, Password = "wrong-password" }, user));
        Assert.Equal(ApiStatusCode.BadRequest, wrong.Code);
        var unknown = Assert.Throws<ApiException>(() => _emails.SaveExists(new UserEmail { Email = "anna@unknown.test", Password = MailHost.MailboxPassword }, user));
        Assert.Equal(ApiStatusCode.NotFound, unknown.Code);
        Assert.Empty(_emails.GetUserEmails(user));

        // The linked mailbox keeps its password encrypted: the stored value differs from the input
        // and decrypts back to it through the crypto storage service.
        var linked = _emails.SaveExists(new UserEmail { Email = MailHost.Mailbox, Password = MailHost.MailboxPassword }, user);
        Assert.NotEqual(MailHost.MailboxPassword, linked.Password);
        Assert.Equal(MailHost.MailboxPassword, _host.Get<ICsCryptoStorageService>().Decrypt(_emails.GetEmail(linked.Id).Password));
        // Linking brings in at least the Inbox, Sent, Drafts and Trash folders.
        var types = _folders.GetEmailFolders(user).Values.Select(x => x.Type).ToList();
        Assert.Contains(EmailFolderType.Inbox, types);
        Assert.Contains(EmailFolderType.Sent, types);
        Assert.Contains(EmailFolderType.Drafts, types);
        Assert.Contains(EmailFolderType.Trash, types);
        // Saving the same mailbox again for this user throws.
        Assert.Throws<ApiException>(() => _emails.Save(new UserEmail { Email = MailHost.Mailbox, Password = MailHost.MailboxPassword }, user, false));
    }

    [Fact]
    public void Messages_arrive_from_the_server_by_pages_and_open_with_their_attachments()
    {
        // The folder is seeded with three messages, only the first with an attachment, before the
        // user is created.
        var name = _host.NewImapFolder(MailHost.NewMessage("Invoice 7", "invoice.txt"), MailHost.NewMessage("Meeting"), MailHost.NewMessage("Report"));
        var user = _host.NewMailUser();
        var folder = _folders.GetEmailFolders(user).Values.Single(x => x.Name == name);
        var fetch = _host.Get<IEmailFetchService>();
        // Refreshing twice does not duplicate messages: the page below still counts three.
        fetch.RefreshMessagesInFolder(new GetEmailMessageRequest { User = user, FolderId = folder.Id });
        fetch.RefreshMessagesInFolder(new GetEmailMessageRequest { User = user, FolderId = folder.Id });

        // Size 2 limits Items, while Count and UnreadCount cover the whole folder: 3 messages, 3
        // unread, 2 on the page.
        var page = _emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = folder.Id, Size = 2 });
        Assert.Equal((3, 3, 2), (page.Count, page.UnreadCount, page.Items.Count));
        // The search is limited to this folder and finds only the invoice message.
        var found = _emails.GetMessages(new GetEmailMessageRequest { User = user, Size = 10, SearchContext = new SearchEmailContext { Query = "invoice", FolderIds = new List<long> { folder.Id } } });
        var invoice = Assert.Single(found.Items);

        // Opening a message marks it read. Unread drops from 3 to 2, and a further refresh from
        // the server keeps it at 2.
        var opened = _emails.GetMessage(invoice.Id, null, folder.Id, user);
        Assert.Equal(("Invoice 7", "invoice.txt"), (opened.Subject, Assert.Single(opened.Attachments).FileName));
        Assert.Equal(2, _emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = folder.Id, Size = 10 }).UnreadCount);
        fetch.RefreshMessagesInFolder(new GetEmailMessageRequest { User = user, FolderId = folder.Id });
        Assert.Equal(2, _emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = folder.Id, Size = 10 }).UnreadCount);

        // The attachment is fetched by file name, and its stream reads back the seeded text.
        var attachment = _emails.GetAttachments(invoice.Id, folder.Id, user, "invoice.txt");
        Assert.Equal("content of invoice.txt", new StreamReader(attachment.Stream).ReadToEnd());
        var stranger = _host.NewUser();
        // A user without this mailbox gets NotFound instead of the message.
        Assert.Equal(ApiStatusCode.NotFound, Assert.Throws<ApiException>(() => _emails.GetMessage(invoice.Id, null, folder.Id, stranger)).Code);
    }

    [Fact]
    public void Moves_flags_and_deletions_reach_the_server()
    {
        // A source folder with two messages and an empty target. Trash is the mailbox's own Trash
        // folder.
        var from = _host.NewImapFolder(MailHost.NewMessage("First"), MailHost.NewMessage("Second"));
        var to = _host.NewImapFolder();
        var user = _host.NewMailUser();
        var folders = _folders.GetEmailFolders(user).Values.ToList();
        var source = folders.Single(x => x.Name == from);
        var target = folders.Single(x => x.Name == to);
        var trash = folders.Single(x => x.Type == EmailFolderType.Trash);
        var fetch = _host.Get<IEmailFetchService>();
        fetch.RefreshMessagesInFolder(new GetEmailMessageRequest { User = user, FolderId = source.Id });
        var messages = _emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = source.Id, Size = 10 }).Items;
        var first = messages.Single(x => x.Subject == "First");

        // The first message is flagged, and MarkAsRead is given null ids for the source folder.
        // After the move, the refreshed target shows the message both flagged and read.
        _emails.MarkAsFavorite(new[] { first.Id }, source.Id, user, true);
        _emails.MarkAsRead(null, source.Id, user, true);
        Assert.True(_emails.MoveMessageNew(source.Id, target.Id, new[] { first.Id }, user));
        // Both folders are refreshed from the server, so the checks read server state and not only
        // local changes.
        fetch.RefreshMessagesInFolder(new GetEmailMessageRequest { User = user, FolderId = source.Id });
        fetch.RefreshMessagesInFolder(new GetEmailMessageRequest { User = user, FolderId = target.Id });
        var moved = Assert.Single(_emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = target.Id, Size = 10 }).Items);
        Assert.Equal(("First", true, true), (moved.Subject, moved.Important, moved.WasRead));
        Assert.Equal("Second", Assert.Single(_emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = source.Id, Size = 10 }).Items).Subject);

        // Delete in the target puts the message in Trash under the same id. DeleteUids then
        // removes it from Trash by its server uid, and a refresh confirms the uid is gone.
        Assert.True(_emails.Delete(new[] { moved.Id }, target.Id, user));
        Assert.Empty(_emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = target.Id, Size = 10 }).Items);
        // Size 1000 lets the message be picked out among whatever else Trash holds.
        var trashed = _emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = trash.Id, Size = 1000 }).Items.Single(x => x.Id == moved.Id);
        Assert.True(_emails.DeleteUids(new List<long> { trashed.Uid }, trash.Id, user));
        fetch.RefreshMessagesInFolder(new GetEmailMessageRequest { User = user, FolderId = trash.Id });
        Assert.DoesNotContain(_emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = trash.Id, Size = 1000 }).Items, x => x.Uid == trashed.Uid);

        var stranger = _host.NewMailUser();
        // Marking read in a folder of another user's mailbox throws.
        Assert.Throws<ApiException>(() => _emails.MarkAsRead(null, source.Id, stranger, true));
    }

    [Fact]
    public void Draft_is_kept_with_its_attachment_and_sending_takes_it_to_the_outbox()
    {
        var user = _host.NewMailUser();
        var drafts = _host.Get<IEmailDraftsService>();
        var message = new EmailMessage
        {
            To = new List<string> { "boris@mail.test" },
            Subject = MailHost.Unique("Draft "),
            Body = "Text",
            Attachments = new List<EmailMessageAttachment>
            {
                new EmailMessageAttachment { FileName = "a.txt", MimeType = "text/plain", Base64 = Convert.ToBase64String("attached"u8.ToArray()) }
            }
        };

        // The Base64 attachment is stored as a file, so the draft's attachment comes back with a
        // FileId.
        drafts.SaveDraft(message, user, true);
        var draftFolder = _folders.GetEmailFolders(EmailFolderType.Drafts, user).Single();
        var draft = Assert.Single(_emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = draftFolder.Id, Size = 10 }).Items);
        Assert.Equal(message.Subject, draft.Subject);
        var attachment = Assert.Single(_emails.GetMessage(draft.Id, user).Attachments);
        Assert.NotNull(attachment.FileId);

        // After Send the message is in Outbox with the same attachment record, and Drafts is
        // empty.
        drafts.Send(message, user);
        var outbox = _folders.GetEmailFolders(EmailFolderType.Outbox, user).Single();
        var sending = Assert.Single(_emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = outbox.Id, Size = 10 }).Items);
        Assert.Equal(message.Subject, sending.Subject);
        Assert.Equal(attachment.Id, Assert.Single(_emails.GetMessage(sending.Id, user).Attachments).Id);
        Assert.Empty(_emails.GetMessages(new GetEmailMessageRequest { User = user, FolderId = draftFolder.Id, Size = 10 }).Items);
    }

    [Fact]
    public void Draft_takes_no_attachment_of_another_user_and_drops_the_ones_left_out()
    {
        var anna = _host.NewMailUser();
        var boris = _host.NewMailUser();
        var drafts = _host.Get<IEmailDraftsService>();
        var annas = new EmailMessage
        {
            Subject = MailHost.Unique("Anna's "),
            Attachments = new List<EmailMessageAttachment>
            {
                new EmailMessageAttachment { FileName = "a.txt", MimeType = "text/plain", Base64 = Convert.ToBase64String("anna's"u8.ToArray()) }
            }
        };
        // SaveDraft sets Id on the passed message, and later calls read it from there.
        drafts.SaveDraft(annas, anna, true);
        var annasAttachment = Assert.Single(_emails.GetMessage(annas.Id, anna).Attachments);

        // This draft names the other user's attachment by Id and its stored file by FileId.
        // Neither is taken: the draft saves with no attachments, and the original draft keeps its
        // own.
        var boriss = new EmailMessage
        {
            Subject = MailHost.Unique("Boris's "),
            Attachments = new List<EmailMessageAttachment>
            {
                new EmailMessageAttachment { Id = annasAttachment.Id, FileName = "a.txt" },
                new EmailMessageAttachment { FileId = annasAttachment.FileId, FileName = "b.txt" }
            }
        };
        drafts.SaveDraft(boriss, boris, true);
        Assert.Empty(_emails.GetMessage(boriss.Id, boris).Attachments);
        Assert.Equal(annasAttachment.Id, Assert.Single(_emails.GetMessage(annas.Id, anna).Attachments).Id);
        // Saving over the other user's draft id throws.
        Assert.Throws<ApiException>(() => _emails.Save(new EmailMessage { Id = annas.Id, Subject = "taken" }, boris, EmailFolderType.Drafts, null));

        // Saving the draft again with an empty list removes the attachment it had.
        annas.Attachments = new List<EmailMessageAttachment>();
        drafts.SaveDraft(annas, anna, true);
        Assert.Empty(_emails.GetMessage(annas.Id, anna).Attachments);
    }
}
