using System.Text;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Processing.Commands;
using TORTELIO.Storage.Server.Processing.Handlers;

namespace TORTELIO.Storage.Processing.Tests;

[Collection(nameof(ProcessingHost))]
public sealed class MailTests(ProcessingHost host)
{
    [Fact]
    public void SendEmailMessageGoesOutOverSmtpAndIsAudited()
    {
        var subject = ProcessingHost.Unique("Welcome ");
        host.Publish(new SendEmailMessage { ToEmail = "anna@example.com", ToName = "Anna", Subject = subject, TextBody = "Hello Anna", HtmlBody = "<p>Hello Anna</p>" });

        var audit = Audit(subject);
        Assert.Null(audit.Exception);
        var mail = ProcessingHost.Wait(() => host.Smtp.Messages().FirstOrDefault(m => m.Contains(subject)), m => m != null);
        Assert.NotNull(mail);
        Assert.Contains("To: \"Anna\" <anna@example.com>", mail);
        Assert.Contains("From: \"TORTELIO Office\" <noreply@backend.local>", mail);
        Assert.Equal("anna@example.com", audit.SentMessage.To);
    }

    [Fact]
    public void SendEmailMessageWithoutRecipientIsOnlyAudited()
    {
        var subject = ProcessingHost.Unique("Nobody ");
        host.Publish(new SendEmailMessage { Subject = subject, TextBody = "lost" });

        Assert.Equal("'ToEmail' field is empty", Audit(subject).Exception);
        Assert.DoesNotContain(host.Smtp.Messages(), m => m.Contains(subject));
    }

    [Fact]
    public void SendEmailMessagesPublishedTogetherAllGoOut()
    {
        var subjects = Enumerable.Range(0, 4).Select(_ => ProcessingHost.Unique("Together ")).ToList();
        subjects.ForEach(subject => host.Publish(new SendEmailMessage { ToEmail = "anna@example.com", Subject = subject, TextBody = "Hello" }));

        var mails = ProcessingHost.Wait(host.Smtp.Messages, m => subjects.All(s => m.Any(x => x.Contains(s))));
        Assert.All(subjects, subject => Assert.Contains(mails, m => m.Contains(subject)));
    }

    [Fact]
    public void DeletingOneMailboxKeepsTheAttachmentFilesOfTheUsersOtherMailbox()
    {
        var (_, userId, login) = ProcessingHost.NewUser();
        var gone = Mailbox(userId, "work." + login + "@mail.test");
        var kept = Mailbox(userId, "home." + login + "@mail.test");

        host.Publish(new DeleteUserEmailMessage { Id = gone.Id, User = new User { Id = userId, Login = login } });

        using var db = ProcessingHost.Open();
        ProcessingHost.Wait(() => db.ExecuteScalar<int>(@"SELECT count(*) FROM public.""EmailFolders"" WHERE ""UserEmailId""=:Id", new { gone.Id }), x => x == 0);
        Assert.Equal(new[] { kept.FileId }, db.Query<long>(@"SELECT ""Id"" FROM public.""Files"" WHERE ""Id"" IN (:a,:b)", new { a = gone.FileId, b = kept.FileId }));
    }

    [Fact]
    public void CsvExportLinksTheMailboxOfARowWhoseNameHoldsAComma()
    {
        var (customerId, userId, login) = ProcessingHost.NewUser();
        var domain = login + ".test";
        using var db = ProcessingHost.Open();
        db.Execute(@"UPDATE public.""Contacts"" c SET ""Email""=:email FROM public.""Users"" u WHERE u.""Id""=:userId AND c.""Id""=u.""ContactId""", new { email = "mailtest@" + domain, userId });
        host.Get<IEmailServerRepository>().Save(new EmailServer { Name = "dovecot", CustomerId = customerId, Domains = domain, ImapServer = "127.0.0.1", ImapPort = 143, ImapConnectionType = 0 });
        File.WriteAllLines(Environment.GetEnvironmentVariable("commands__CsvExportEmailsCommand__csvFile")!, ["login;name;password", $"{login};Ivanova, Anna;{ProcessingHost.MailboxPassword}"]);

        host.Get<ICommandFactory>().Execute(host.Get<ICommandRegistry>().Commands.Single(x => x.CommandType == typeof(CsvExportEmailsCommand)));

        Assert.Equal(new[] { "mailtest@" + domain }, db.Query<string>(@"SELECT ""Email"" FROM public.""UserEmails"" WHERE ""UserId""=:userId", new { userId }));
    }

    /// <summary>A mailbox of the user with an Inbox holding one message with an attachment file.</summary>
    (long Id, long FileId) Mailbox(long userId, string email)
    {
        var file = host.Get<IFileService>().Save(new FileEntity { Name = "report.txt", MimeType = "text/plain", OwnerId = userId }, new MemoryStream(Encoding.UTF8.GetBytes("Quarterly report")));
        using var db = ProcessingHost.Open();
        var id = db.ExecuteScalar<long>(@"INSERT INTO public.""UserEmails"" (""Email"",""UserId"") VALUES (:email,:userId) RETURNING ""Id""", new { email, userId });
        var folderId = db.ExecuteScalar<long>(@"INSERT INTO public.""EmailFolders"" (""Name"",""OwnerId"",""Type"",""UserEmailId"") VALUES ('INBOX',:userId,1,:id) RETURNING ""Id""", new { userId, id });
        var messageId = db.ExecuteScalar<long>(@"INSERT INTO public.""EmailMessages"" (""FolderId"",""OwnerId"",""Uid"",""Subject"",""From"",""HasAttachments"") VALUES (:folderId,:userId,1,'Report','anna@example.com',true) RETURNING ""Id""", new { folderId, userId });
        db.Execute(@"INSERT INTO public.""EmailAttachments"" (""FileId"",""MessageId"",""OwnerId"",""FileName"",""MimeType"",""Hash"") VALUES (:fileId,:messageId,:userId,'report.txt','text/plain',:hash)",
            new { fileId = file.Id, messageId, userId, hash = ProcessingHost.Unique("attachment") });
        return (id, file.Id);
    }

    AuditSentEmail Audit(string subject) => ProcessingHost.Wait(
        () => host.Get<IBusManager>().GetMessageExchange<AuditSentEmail>("Audit.SendedEmails").FirstOrDefault(a => a.OriginalMessage?.Subject == subject),
        a => a != null);
}
