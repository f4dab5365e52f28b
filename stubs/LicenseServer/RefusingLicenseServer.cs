// Stand-in for the licence server, which can't be had: a local server on 127.0.0.1 that refuses
// every request (HTTP 403), so no key is ever activated through it. Runs and tests point the
// program at it with the DRAVEVEL_API_URL setting.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        /// <param name="port">0 picks a free port.</param>
        public RefusingLicenseServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The address to put in DRAVEVEL_API_URL.</summary>
        public string Url { get; }

        /// <summary>How many requests reached the server.</summary>
        public int Requests => Volatile.Read(ref _requests);

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref _requests);
                byte[] body = Encoding.UTF8.GetBytes("{\"Status\":\"Error\",\"Message\":\"refused\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    public static class Program
    {
        /// <summary>Serves until Enter is pressed: dotnet run --project stubs/LicenseServer -- [port]</summary>
        public static void Main(string[] args)
        {
            using var server = new RefusingLicenseServer(args.Length > 0 ? int.Parse(args[0]) : 5099);
            Console.WriteLine("Refusing licence server at " + server.Url + " (set DRAVEVEL_API_URL to it). Enter stops it.");
            Console.ReadLine();
        }
    }
}
