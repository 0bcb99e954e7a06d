using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Processing.Tests;

/// <summary>
/// The older contact handlers (Handlers/Old) that the API host still publishes to: a profile
/// update sends the user's contact on to indexing.
/// </summary>
[Collection(nameof(ProcessingHost))]
public sealed class OldHandlersTests(ProcessingHost host)
{
    [Fact]
    public void UpdatedProfileSendsTheContactToIndexing()
    {
        var (customerId, userId, login) = ProcessingHost.NewUser();
        var contactId = ContactId(userId);

        host.Publish(new UpdateProfileMessage { User = new User { Id = userId, CustomerId = customerId, ContactId = contactId }, NewProfile = new UpdateProfileRequest { Name = "Anna I." } });

        var contact = Indexed(contactId);
        Assert.Equal(login + "@example.com", contact.Email);
    }

    [Fact]
    public void ProfileWithoutAStoredContactSendsNothing()
    {
        var (customerId, userId, _) = ProcessingHost.NewUser();
        var missing = ContactId(userId) + 1_000_000_000;

        host.Publish(new UpdateProfileMessage { User = new User { Id = userId, CustomerId = customerId, ContactId = missing }, NewProfile = new UpdateProfileRequest() });

        Thread.Sleep(1500);
        Assert.Null(Indexed(missing, wait: false));
    }

    static long ContactId(long userId)
    {
        using var db = ProcessingHost.Open();
        return db.ExecuteScalar<long>(@"SELECT ""ContactId"" FROM public.""Users"" WHERE ""Id""=:userId", new { userId });
    }

    Server.Contracts.Entities.Contact Indexed(long contactId, bool wait = true)
    {
        Server.Contracts.Entities.Contact Find() => host.Get<ISingleRmqBus>().GetMessageExchange<IndexingContactMessage>(nameof(IndexingContactMessage))
            .SelectMany(x => x.Contacts).FirstOrDefault(x => x.Id == contactId);
        return wait ? ProcessingHost.Wait(Find, x => x != null) : Find();
    }
}
