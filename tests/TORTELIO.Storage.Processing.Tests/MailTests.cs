using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Messages;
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

    AuditSentEmail Audit(string subject) => ProcessingHost.Wait(
        () => host.Get<IBusManager>().GetMessageExchange<AuditSentEmail>("Audit.SendedEmails").FirstOrDefault(a => a.OriginalMessage?.Subject == subject),
        a => a != null);
}
