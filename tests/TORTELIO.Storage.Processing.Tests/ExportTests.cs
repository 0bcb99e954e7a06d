/*
 * Publishes ExportUserOtherSystemMessage with users read from the user repository. It then reads
 * the delivered message back from the bus exchange named by the handler's endpoint. One test
 * checks the login, email and customer of the exported user. The other deletes the customer row
 * first and expects no customer.
 */
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Processing.Handlers.Exports;

namespace TORTELIO.Storage.Processing.Tests;

/// <summary>
/// Export to another system: ExportUserOtherSystemMessage (what the user export service publishes
/// when the team export is on) becomes ExportUserDeliveredMessage on the endpoint of the handler's
/// "publicationEndpoint" setting (Converted.User.OtherSystem).
/// </summary>
[Collection(nameof(ProcessingHost))]
public sealed class ExportTests(ProcessingHost host)
{
    [Fact]
    public void UsersGoToTheOtherSystemsEndpointWithTheirCustomer()
    {
        var (customerId, userId, login) = ProcessingHost.NewUser();

        host.Publish(new ExportUserOtherSystemMessage { Items = host.Get<IUserRepository>().GetByIds(new List<long> { userId }) });

        var exported = Delivered(userId);
        Assert.Equal(login, exported.Login);
        // The checks expect the NewUser account to have the login followed by "@example.com" as
        // its email, and a customer titled with the login.
        Assert.Equal(login + "@example.com", exported.Email);
        Assert.Equal((customerId, login), (exported.Customer.Id, exported.Customer.Title));
    }

    [Fact]
    public void UserOfACustomerThatIsGoneGoesWithoutCustomer()
    {
        var (customerId, userId, _) = ProcessingHost.NewUser();
        // Only the customer row is deleted and the user stays, so the repository still returns the
        // user for the message.
        using (var db = ProcessingHost.Open())
            db.Execute(@"DELETE FROM public.""Customers"" WHERE ""Id""=:customerId", new { customerId });

        host.Publish(new ExportUserOtherSystemMessage { Items = host.Get<IUserRepository>().GetByIds(new List<long> { userId }) });

        Assert.Null(Delivered(userId).Customer);
    }

    /// <summary>
    /// Collects the items of all messages on the exchange and waits until one with this user's id
    /// appears, because both tests publish there.
    /// </summary>
    Server.Contracts.Export.ExportUser Delivered(long userId) => ProcessingHost.Wait(
        () => host.Get<ISingleRmqBus>().GetMessageExchange<ExportUserDeliveredMessage>("Converted.User.OtherSystem")
            .SelectMany(x => x.Items).FirstOrDefault(x => x.Id == userId),
        x => x != null);
}
