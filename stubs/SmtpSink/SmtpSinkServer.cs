// Stands in for the outgoing mail server (SMTP) that the mail handlers send through: accepts every
// message on a loopback port and keeps it as <folder>/<time>-<id>.eml, handing SMTP itself on to
// the SmtpServer package. It offers STARTTLS with the certificate setup.sh makes and trusts
// (/var/lib/backend-smtp/smtp.pfx) and takes any sign-in. Nothing is relayed.
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpSink
{
    public sealed class SmtpSinkServer : IDisposable
    {
        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        readonly SmtpServer.SmtpServer _server;

        public const string Certificate = "/var/lib/backend-smtp/smtp.pfx";

        public SmtpSinkServer(int port, string folder)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            var options = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                    .Certificate(X509CertificateLoader.LoadPkcs12FromFile(Certificate, string.Empty))).Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new FolderStore(Folder));
            services.Add(new DelegatingUserAuthenticator((user, password) => true));
            _server = new SmtpServer.SmtpServer(options, services);
        }

        public string Folder { get; }

        public Task Start() => _server.StartAsync(_stop.Token);

        /// <summary>The texts of the messages kept so far, oldest first.</summary>
        public string[] Messages() => Directory.GetFiles(Folder, "*.eml").OrderBy(f => f).Select(File.ReadAllText).ToArray();

        public void Dispose()
        {
            _stop.Cancel();
            _server.Shutdown();
        }

        sealed class FolderStore : MessageStore
        {
            readonly string _folder;

            public FolderStore(string folder)
            {
                _folder = folder;
            }

            public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
                ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                var name = Path.Combine(_folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Guid.NewGuid():N}.eml");
                await File.WriteAllBytesAsync(name, buffer.ToArray(), cancellationToken);
                return SmtpResponse.Ok;
            }
        }
    }
}
