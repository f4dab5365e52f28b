// Stand-in for the model download server, which can't be had: a local server on 127.0.0.1 that
// serves the files of one folder by file name (GET /ggml-base.bin gives <folder>/ggml-base.bin, with
// its Content-Length) and answers 404 for a file it lacks. Runs point the program at it with the
// DRAVEVEL_MODELS_URL setting.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ModelServer
{
    public sealed class FolderModelServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        /// <param name="port">0 picks a free port.</param>
        public FolderModelServer(string folder, int port = 0)
        {
            _folder = Path.GetFullPath(folder);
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

        /// <summary>The address to put in DRAVEVEL_MODELS_URL.</summary>
        public string Url { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            try
            {
                // Only a plain file name: no folder above or beside the served one.
                string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
                string path = Path.Combine(_folder, name);
                if (name.Length == 0 || name != Path.GetFileName(name) || !File.Exists(path))
                {
                    context.Response.StatusCode = 404;
                    Console.WriteLine("404 " + name);
                    return;
                }
                using (var file = File.OpenRead(path))
                {
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.ContentLength64 = file.Length;
                    await file.CopyToAsync(context.Response.OutputStream);
                }
                Console.WriteLine("200 " + name);
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed: " + ex.Message);
            }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose() => _listener.Close();
    }

    public static class Program
    {
        /// <summary>Serves until Enter is pressed: dotnet run --project stubs/ModelServer -- folder [port]</summary>
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: ModelServer <folder with the model files> [port]");
                return;
            }
            using var server = new FolderModelServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 5098);
            Console.WriteLine("Model server for " + Path.GetFullPath(args[0]) + " at " + server.Url + " (set DRAVEVEL_MODELS_URL to it). Enter stops it.");
            Console.ReadLine();
        }
    }
}
