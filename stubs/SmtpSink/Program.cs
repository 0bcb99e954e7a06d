// Stands in for the outgoing mail server: `dotnet run --project stubs/SmtpSink -- [port] [folder]`
// (defaults 2525 and "mail-sink"), until stopped.
using System;

namespace SmtpSink
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 2525;
            using var sink = new SmtpSinkServer(port, args.Length > 1 ? args[1] : "mail-sink");
            var running = sink.Start();
            Console.WriteLine($"SMTP sink on 127.0.0.1:{port}, messages in {sink.Folder}");
            running.Wait();
        }
    }
}
