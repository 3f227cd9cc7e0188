// Stands in for theater-server.exe, the local theater server the editor starts from StreamingAssets
// (src/UI/TheaterServer.cs): serves the theater shell and the exported bundles over HTTP and appends what the shell
// posts to the play trail. See README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TheaterServerStub
{
    /// <summary>
    /// theater-server -port N -shell DIR -assets DIR [-trail FILE -trail-key KEY] [-lan]
    ///
    /// GET /…               a file of the shell folder (/ is index.html)
    /// GET /local-assets/…  a file of the assets folder (the export root: one folder per exported story)
    /// POST /trail?key=KEY  the request body is appended to the trail file, one line per line
    ///
    /// Only localhost is served unless -lan is given, in which case every interface is (a phone on the same network
    /// opens http://&lt;this machine&gt;:N/). The shell gets the trail key as the page's trail-key meta tag.
    /// </summary>
    public static class Program
    {
        private const string ASSETS_PREFIX = "/local-assets/";
        private const string KEY_PLACEHOLDER = "__TRAIL_KEY__";

        private static string _shell;
        private static string _assets;
        private static string _trail;
        private static string _trailKey;
        private static readonly object _trailLock = new object();

        public static int Main(string[] args)
        {
            int port = 8123;
            bool lan = false;
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "-port": port = int.Parse(next); i++; break;
                    case "-shell": _shell = next; i++; break;
                    case "-assets": _assets = next; i++; break;
                    case "-trail": _trail = next; i++; break;
                    case "-trail-key": _trailKey = next; i++; break;
                    case "-lan": lan = true; break;
                    default:
                        Console.Error.WriteLine("theater-server: unknown argument " + args[i]);
                        return 2;
                }
            }
            if (string.IsNullOrEmpty(_shell) || string.IsNullOrEmpty(_assets))
            {
                Console.Error.WriteLine("usage: theater-server -port N -shell DIR -assets DIR [-trail FILE -trail-key KEY] [-lan]");
                return 2;
            }

            var listener = new HttpListener();
            if (lan)
            {
                listener.Prefixes.Add($"http://*:{port}/");
            }
            else
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            }
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"theater-server: can't listen on port {port}: {e.Message}");
                return 1;
            }
            Console.WriteLine($"theater-server: http://localhost:{port}/ (shell {_shell}, assets {_assets}{(lan ? ", local network too" : "")})");

            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                Task.Run(() => Handle(ctx));
            }
            return 0;
        }

        private static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;
            try
            {
                string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
                res.AddHeader("Cache-Control", "no-store");

                if (path == "/trail")
                {
                    if (req.HttpMethod != "POST") { Status(res, 405); return; }
                    if (string.IsNullOrEmpty(_trail) || req.QueryString["key"] != _trailKey) { Status(res, 403); return; }
                    string body;
                    using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    AppendTrail(body);
                    Status(res, 204);
                    return;
                }

                if (req.HttpMethod != "GET" && req.HttpMethod != "HEAD") { Status(res, 405); return; }

                string file = path.StartsWith(ASSETS_PREFIX, StringComparison.Ordinal)
                    ? Under(_assets, path.Substring(ASSETS_PREFIX.Length))
                    : Under(_shell, path == "/" ? "index.html" : path.TrimStart('/'));
                if (file != null && Directory.Exists(file)) file = Path.Combine(file, "index.html");
                if (file == null || !File.Exists(file)) { Status(res, 404); return; }

                byte[] bytes = File.ReadAllBytes(file);
                if (Path.GetFileName(file) == "index.html" && !string.IsNullOrEmpty(_trailKey))
                    bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace(KEY_PLACEHOLDER, _trailKey));
                res.ContentType = ContentType(file);
                res.ContentLength64 = bytes.Length;
                if (req.HttpMethod == "GET") res.OutputStream.Write(bytes, 0, bytes.Length);
                res.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("theater-server: " + e.Message);
                try { Status(res, 500); } catch { /* the client is gone */ }
            }
        }

        /// <summary>The file a URL path names inside a root, or null when the path climbs out of it.</summary>
        private static string Under(string root, string relative)
        {
            string full = Path.GetFullPath(Path.Combine(root, relative));
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(rootFull, StringComparison.Ordinal) || full + Path.DirectorySeparatorChar == rootFull ? full : null;
        }

        private static void AppendTrail(string body)
        {
            var sb = new StringBuilder();
            string stamp = DateTime.Now.ToString("HH:mm:ss.fff");
            foreach (string line in body.Replace("\r\n", "\n").Split('\n'))
                if (line.Length > 0) sb.Append(stamp).Append(' ').Append(line).Append('\n');
            lock (_trailLock) File.AppendAllText(_trail, sb.ToString());
        }

        private static void Status(HttpListenerResponse res, int code)
        {
            res.StatusCode = code;
            res.Close();
        }

        private static readonly Dictionary<string, string> _types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".js", "text/javascript; charset=utf-8" },
            { ".mjs", "text/javascript; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
            { ".json", "application/json; charset=utf-8" },
            { ".webp", "image/webp" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".svg", "image/svg+xml" },
            { ".mp3", "audio/mpeg" },
            { ".ogg", "audio/ogg" },
            { ".wav", "audio/wav" },
            { ".m4a", "audio/mp4" },
            { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" },
        };

        private static string ContentType(string file) =>
            _types.TryGetValue(Path.GetExtension(file), out string t) ? t : "application/octet-stream";
    }
}
