using System.Net;
using System.Net.Sockets;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using SmtpSink;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;

namespace TORTELIO.Storage.Processing.Tests;

/// <summary>
/// The processing host as its README command starts it (Program.CreateHostBuilder of 026), on the
/// local storage database and RabbitMQ, with the SMTP sink and a search host (built from its own
/// Program.CreateHostBuilder, behind its licence check) on free loopback ports. Settings that
/// differ from the host's appsettings.json come from the environment, as an operator would give
/// them.
/// </summary>
public sealed class ProcessingHost : IDisposable
{
    public const string Db = "Host=127.0.0.1;Database=storage;Username=backend;Password=backend";

    readonly WebApplicationFactory<Bralanor.Search.Api.Host.Program> _search = new();
    readonly IHost _host;

    public ProcessingHost()
    {
        _search.UseKestrel(0);
        _search.StartServer();
        SearchAddress = _search.CreateClient().BaseAddress!.ToString().TrimEnd('/');

        var smtpPort = SmtpPort = FreePort();
        Smtp = new SmtpSinkServer(smtpPort, Path.Combine(AppContext.BaseDirectory, "mail-sink", Guid.NewGuid().ToString("N")));
        _ = Smtp.Start();

        Files = Path.Combine(AppContext.BaseDirectory, "file-store");
        Environment.SetEnvironmentVariable("rabbitMq", "amqp://guest:guest@127.0.0.1:5672/processing-tests");
        Environment.SetEnvironmentVariable("handlers__SendEmailMessageHandler__port", smtpPort.ToString());
        Environment.SetEnvironmentVariable("fileStorage__rootDirectory", Files);
        Environment.SetEnvironmentVariable("serviceRegistry__SearchService", SearchAddress);
        Environment.SetEnvironmentVariable("documentSearchServiceSettings__host", SearchAddress);
        Environment.SetEnvironmentVariable("commands__LoadAddressesCommand__file", Path.Combine(AppContext.BaseDirectory, "addresses.zip"));
        Environment.SetEnvironmentVariable("commands__CsvExportEmailsCommand__csvFile", Path.Combine(AppContext.BaseDirectory, "emails.csv"));

        _host = Server.Processing.Host.Program.CreateHostBuilder([]).Build();
        _host.Start();
    }

    public SmtpSinkServer Smtp { get; }

    public int SmtpPort { get; }

    public string SearchAddress { get; }

    public string Files { get; }

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public void Publish<T>(T message) => Get<IBusManager>().Publish(message);

    public static NpgsqlConnection Open()
    {
        var connection = new NpgsqlConnection(Db);
        connection.Open();
        return connection;
    }

    /// <summary>A customer with an active user (and the user's contact); names are unique.</summary>
    public static (int CustomerId, long UserId, string Login) NewUser()
    {
        var login = Unique("user");
        using var db = Open();
        var customerId = db.ExecuteScalar<int>(@"INSERT INTO public.""Customers"" (""Title"",""Alias"",""Status"") VALUES (:login,:login,0) RETURNING ""Id""", new { login });
        var contactId = db.ExecuteScalar<long>(@"INSERT INTO public.""Contacts"" (""FirstName"",""Surname"",""FullName"",""Email"",""State"") VALUES ('Anna','Ivanova','Anna Ivanova',:email,0) RETURNING ""Id""", new { email = login + "@example.com" });
        var userId = db.ExecuteScalar<long>(@"INSERT INTO public.""Users"" (""CustomerId"",""ContactId"",""Login"",""Name"",""Status"",""Type"") VALUES (:customerId,:contactId,:login,:login,1,0) RETURNING ""Id""", new { customerId, contactId, login });
        return (customerId, userId, login);
    }

    /// <summary>A user of NewUser with the root directories of the patterns.</summary>
    public User NewDocumentUser()
    {
        var (customerId, userId, login) = NewUser();
        var user = new User { Id = userId, CustomerId = customerId, Login = login, Roles = new List<Role>() };
        Get<IDirectoryService>().CopyPattern(user);
        return user;
    }

    /// <summary>Uploads a file into the directory as the API host's upload does.</summary>
    public DocumentInfo Upload(User user, long directoryId, string name, string mimeType, byte[] content) =>
        Get<IDocumentService>().Upload(new UploadDocumentRequest
        {
            User = user,
            DirectoryId = directoryId,
            File = new FileResult
            {
                File = new FileDataModel { Name = name, MimeType = mimeType, OwnerId = user.Id, AccessModifier = FileAccessModifier.OnlyForMe },
                Stream = new MemoryStream(content)
            }
        });

    public const string Mailbox = "mailtest@mail.test", MailboxPassword = "mailtest-secret";

    /// <summary>
    /// The customer's mail server (dovecot of setup.sh on 127.0.0.1:143, the SMTP sink for
    /// sending) and the test mailbox linked to the user; it becomes the customer's sending address.
    /// </summary>
    public UserEmail LinkMailbox(User user)
    {
        Get<IEmailServerRepository>().Save(new EmailServer
        {
            Name = "dovecot", CustomerId = user.CustomerId, Domains = "mail.test",
            ImapServer = "127.0.0.1", ImapPort = 143, ImapConnectionType = 0,
            SmtpServer = "127.0.0.1", SmtpPort = SmtpPort
        });
        var mailbox = Get<IEmailService>().SaveExists(new UserEmail { Email = Mailbox, Password = MailboxPassword }, user);
        var settings = Get<ICustomerSettingsService>().Get(user.CustomerId) ?? new CustomerSettingDataModel();
        settings.Smtp = new EmailSettingsModel { EmailId = mailbox.Id };
        Get<ICustomerSettingsService>().Save(user.CustomerId, settings);
        return mailbox;
    }

    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Waits up to 30 s for the handlers to do their work.</summary>
    public static T Wait<T>(Func<T> probe, Func<T, bool> done)
    {
        var value = probe();
        for (var i = 0; i < 300 && !done(value); i++)
        {
            Thread.Sleep(100);
            value = probe();
        }
        return value;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _host.StopAsync().GetAwaiter().GetResult();
        _host.Dispose();
        Smtp.Dispose();
        _search.Dispose();
    }
}

[CollectionDefinition(nameof(ProcessingHost))]
public sealed class ProcessingHostCollection : ICollectionFixture<ProcessingHost>
{
}
