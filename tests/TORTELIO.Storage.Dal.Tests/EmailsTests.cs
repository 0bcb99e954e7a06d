/*
 * Tests the PostgreSQL email repositories for mailboxes, folders, messages with their attachments,
 * and mail servers. Message builds a minimal message whose subject follows its uid, and the tests
 * vary only owner, folder and uid. The mailbox test runs as one chain: each step uses the ids that
 * the previous Save wrote back, and folders and mailboxes are read through one session from
 * SessionProvider. Each server test saves, reads and deletes a single server.
 */
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Dal.Postgre.Impl.Emails;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Dal.Tests;

public class EmailsTests
{
    /// <summary>
    /// Fills the fields a message needs to be saved. Recipient, date and size are the same in every
    /// call, so two messages with equal owner, folder and uid differ in nothing.
    /// </summary>
    private static EmailMessage Message(long ownerId, long folderId, long uid) => new EmailMessage
    {
        OwnerId = ownerId, FolderId = folderId, Uid = uid, Subject = "Subject " + uid, Body = "Body",
        To = new List<string> { "ann@example.org" }, Date = new DateTime(2030, 1, 1), Size = 10
    };

    [Fact]
    public void MailboxFoldersAndMessagesAreStoredReadThroughOneSessionAndMarkedRead()
    {
        var owner = new User { Id = Storage.NewId() };
        // The mailbox repository takes a server repository as a second dependency.
        var mailboxes = new UserEmailRepository(Storage.Connections, new EmailServerRepository(Storage.Connections));
        var mailbox = mailboxes.Save(new UserEmail { Email = Storage.Unique("box") + "@example.org", UserId = owner.Id });

        var folders = new EmailFolderRepository(Storage.Connections);
        // Save returns the stored folder with its Id filled in.
        var inbox = folders.Save(new EmailFolder { Name = "Inbox", OwnerId = owner.Id, UserEmailId = mailbox.Id, Type = EmailFolderType.Inbox });
        // The same name for the same owner is one folder.
        Assert.Equal(inbox.Id, folders.Save(new EmailFolder { Name = "Inbox", OwnerId = owner.Id, UserEmailId = mailbox.Id }).Id);

        // Both reads run on the session's one connection, which stays open between them.
        using (var session = new SessionProvider(Storage.Connections).Get())
        {
            Assert.Equal(new[] { inbox.Id }, folders.GetByEmailId(mailbox.Id, session).Select(x => x.Id));
            Assert.Equal(new[] { mailbox.Id }, mailboxes.GetByUserId(owner.Id, session).Select(x => x.Id));
        }

        var messages = new EmailMessageRepository(Storage.Connections, new EmailAddressBookRepository(Storage.Connections));
        var first = Message(owner.Id, inbox.Id, 1);
        var second = Message(owner.Id, inbox.Id, 2);
        messages.Save(new List<EmailMessage> { first, second });
        var inInbox = new GetEmailMessageRequest { User = owner, FolderId = inbox.Id };
        // Both new messages count as unread, since neither sets WasRead.
        Assert.Equal(2, messages.GetUnreadCount(inInbox));

        // Storing a message again under its folder and uid keeps its row and takes its read flag.
        var again = Message(owner.Id, inbox.Id, 1);
        again.WasRead = true;
        messages.Save(new List<EmailMessage> { again });
        // Saving again hands the existing row's Id back to the new object.
        Assert.Equal(first.Id, again.Id);
        // The count drops from 2 to 1 because the resaved uid 1 now carries WasRead = true.
        Assert.Equal(1, messages.GetUnreadCount(inInbox));

        // A batch that names the same folder and uid twice fails as a whole and stores nothing.
        Assert.ThrowsAny<Exception>(() => messages.Save(new List<EmailMessage> { Message(owner.Id, inbox.Id, 3), Message(owner.Id, inbox.Id, 3) }));
        // Only the two earlier messages remain in the folder, so neither uid 3 copy was kept.
        Assert.Equal(new[] { first.Id, second.Id }, messages.GetIds(inInbox).OrderBy(x => x));

        messages.Delete(new List<long> { first.Id, second.Id });
        // Deleting by id empties the folder, so no messages from this test are left behind.
        Assert.Empty(messages.GetIds(inInbox));
    }

    [Fact]
    public void AMessageStoredAgainKeepsOneRowPerAttachment()
    {
        var owner = Storage.NewId();
        var messages = new EmailMessageRepository(Storage.Connections, new EmailAddressBookRepository(Storage.Connections));
        // The owner id also serves as the folder id; no folder row is created for this test.
        var first = Message(owner, owner, 1);
        var again = Message(owner, owner, 1);
        foreach (var message in new[] { first, again })
            message.Attachments = new List<EmailMessageAttachment> { new EmailMessageAttachment { FileName = "plan.pdf", MimeType = "application/pdf", Size = 10 } };

        messages.Save(new List<EmailMessage> { first });
        messages.Save(new List<EmailMessage> { again });
        Assert.Equal(first.Id, again.Id);
        // After the second save, the message still has one attachment, not two.
        Assert.Single(messages.GetEmailMessageAttachments(new List<long> { first.Id }));
        messages.Delete(new List<long> { first.Id });
    }

    [Fact]
    public void ServerLoginTypesAreStoredAndChanged()
    {
        var servers = new EmailServerRepository(Storage.Connections);
        var server = servers.Save(new EmailServer { Name = Storage.Unique("mail"), ImapServer = "imap.example.org", SmtpServer = "smtp.example.org", CustomerId = 1, ImapLoginType = EmailLoginType.XOAUTH2, SmtpLoginType = EmailLoginType.NTLM });
        // Both login types are read back as they were saved.
        Assert.Equal((EmailLoginType.XOAUTH2, EmailLoginType.NTLM), (servers.Get(server.Id).ImapLoginType, servers.Get(server.Id).SmtpLoginType));

        server.SmtpLoginType = EmailLoginType.Login;
        // Save on a server that already has an Id changes its row in place.
        servers.Save(server);
        Assert.Equal(EmailLoginType.Login, servers.Get(server.Id).SmtpLoginType);
        servers.Delete(server.Id);
    }

    [Fact]
    public void AServerIsFoundByEachOfItsDomains()
    {
        var servers = new EmailServerRepository(Storage.Connections);
        var (first, second) = (Storage.Unique("a") + ".test", Storage.Unique("b") + ".test");
        // The domains are stored as one string, separated by a comma and a space.
        var server = servers.Save(new EmailServer { Name = Storage.Unique("mail"), ImapServer = "imap.example.org", SmtpServer = "smtp.example.org", CustomerId = 1, Domains = first + ", " + second });
        // Lookup takes the domain plus customer id 1, the customer the server was saved under.
        Assert.Equal(server.Id, servers.GetByDomain(first, 1)?.Id);
        Assert.Equal(server.Id, servers.GetByDomain(second, 1)?.Id);
        servers.Delete(server.Id);
    }
}
