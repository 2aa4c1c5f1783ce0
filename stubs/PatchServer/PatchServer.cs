// Stand-in for the game's patch server, which is not part of this project. It publishes one release
// folder, as the real server does, for the launcher to update from:
//   dotnet run --project stubs/PatchServer -- <release folder> [port]
// The folder holds files/ (the client files) and an optional release.json (version, title, notes,
// retired_files).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

using (var server = new BraleVo.Stubs.PatchServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
{
    Console.WriteLine(server.BaseUrl);
    Thread.Sleep(Timeout.Infinite);
}

namespace BraleVo.Stubs
{
    /// <summary>
    /// Serves http://127.0.0.1:port/api/patch/: manifest, built from the folder when the server
    /// starts, and files/path, read from disk at each request. Anything else is 404.
    /// </summary>
    public sealed class PatchServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string files;
        private readonly byte[] manifest;

        public string BaseUrl { get; }

        public PatchServer(string folder, int port = 0)
        {
            files = Path.GetFullPath(Path.Combine(folder, "files"));
            string release = Path.Combine(folder, "release.json");
            var json = File.Exists(release) ? JsonNode.Parse(File.ReadAllText(release))!.AsObject() : new JsonObject();
            json["schema"] = 1;
            json["channel"] = "live";
            var list = new JsonArray();
            foreach (string file in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
            {
                list.Add(new JsonObject
                {
                    ["path"] = Path.GetRelativePath(files, file).Replace('\\', '/'),
                    ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))),
                    ["size"] = new FileInfo(file).Length,
                });
            }
            json["files"] = list;
            manifest = Encoding.UTF8.GetBytes(json.ToJsonString());

            if (port == 0)
            {
                // HttpListener cannot pick a port itself, so a free one is taken from the system.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = $"http://127.0.0.1:{port}/api/patch/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            _ = Serve();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.Substring("/api/patch/".Length));
                string file = Path.Combine(files, path.Substring(path.IndexOf('/') + 1));
                byte[]? body = null;
                if (path == "manifest")
                    body = manifest;
                else if (path.StartsWith("files/") && File.Exists(file))
                    body = await File.ReadAllBytesAsync(file);
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                    await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
