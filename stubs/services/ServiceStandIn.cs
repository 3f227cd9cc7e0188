// Stand-in for the editor's online services (see README): the account link and Firebase sign-in (MiriRoAccount),
// the publishing function and its media storage (StoryPublisher), and the feedback box (ComplaintBox).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn.Services
{
    /// <summary>
    /// One local HTTP server answering every service the editor reaches. The stand-in engine's UnityWebRequest
    /// sends requests for outside https hosts here when PT_SERVICE_HOST names this server, with header
    /// X-Original-Host naming the host asked for; the server dispatches on that host and the path.
    /// Sign-in accepts only the code the server was started with. Publishing keeps what is uploaded under the
    /// data folder (stories/&lt;story_id&gt;/, media/&lt;sha256&gt;.&lt;ext&gt;) and answers from it; feedback keeps
    /// each complaint as feedback/&lt;time&gt;.json. The account (pen names, sessions) is kept in account.json.
    /// </summary>
    public sealed class ServiceStandIn : IDisposable
    {
        private const string SET_UP_ERROR = "This account isn't set up for publishing yet. Finish setting it up on the portal, then publish again.";
        private const int MAX_PEN_NAMES = 5;
        private const int ID_TOKEN_SECONDS = 3600;

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly string _code;
        private readonly Dictionary<string, DateTime> _customTokens = new Dictionary<string, DateTime>();
        private Account _account;
        private int _complaints;

        /// <summary>What account.json holds.</summary>
        private sealed class Account
        {
            public string Uid { get; set; } = "stand-in-uid";
            public string Email { get; set; }
            public List<string> PenNames { get; set; } = new List<string>();
            public List<string> RefreshTokens { get; set; } = new List<string>();
            public Dictionary<string, DateTime> IdTokens { get; set; } = new Dictionary<string, DateTime>();
        }

        public ServiceStandIn(int port, string code, string dataDir)
        {
            Port = port;
            _code = (code ?? "").Trim().ToUpperInvariant();
            DataDir = Path.GetFullPath(dataDir);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public int Port { get; }
        public string DataDir { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        /// <summary>The account's email, given to the editor by the lookup.</summary>
        public string Email { get; set; } = "writer@example.com";

        /// <summary>When set, publishing answers 403 "isn't set up for publishing", as for an account the portal has not approved.</summary>
        public bool NotSetUpForPublishing { get; set; }

        public void Start()
        {
            Directory.CreateDirectory(DataDir);
            _account = Load<Account>("account.json") ?? new Account();
            _account.Email = Email;
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch (ObjectDisposedException) { }
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string host = request.Headers["X-Original-Host"] ?? request.Url.Host;
            string path = request.Url.AbsolutePath;
            var query = new Dictionary<string, string>();
            foreach (string key in request.QueryString.AllKeys.Where(k => k != null)) query[key] = request.QueryString[key];
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            Reply reply;
            try
            {
                lock (_lock)
                {
                    reply = Dispatch(request.HttpMethod, host, path, query, request.Headers["Authorization"],
                        request.Headers["x-goog-content-length-range"], body);
                }
            }
            catch (Exception e)
            {
                reply = Reply.Error(500, "stand-in failure: " + e.Message);
            }
            Console.WriteLine($"[services] {request.HttpMethod} {host}{path}{request.Url.Query} -> {reply.Status}");

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Json.ToJsonString());
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to answer.
            }
        }

        /// <summary>
        /// Google's identitytoolkit and securetoken error bodies also carry an errors list and a
        /// status such as INVALID_ARGUMENT. GoogleError here gives only the code 400 and the
        /// message.
        /// </summary>
        private sealed class Reply
        {
            public int Status;
            public JsonNode Json;

            public static Reply Ok(JsonObject json) => new Reply { Status = 200, Json = json };

            /// <summary>The functions' error shape: ok false and a sentence for the writer.</summary>
            public static Reply Error(int status, string message) =>
                new Reply { Status = status, Json = new JsonObject { ["ok"] = false, ["error"] = message } };

            /// <summary>Google's error shape (identitytoolkit, securetoken).</summary>
            public static Reply GoogleError(string message) => new Reply
            {
                Status = 400,
                Json = new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = message } },
            };
        }

        private Reply Dispatch(string method, string host, string path, Dictionary<string, string> query,
            string authorization, string lengthRange, byte[] body)
        {
            query.TryGetValue("action", out string action);
            switch (host + path)
            {
                case "functions.example/editor-link" when action == "redeem": return Redeem(body);
                case "functions.example/account" when action == "pen-names": return PenNames(authorization);
                // Google's REST endpoints require an API key in the key query parameter. These
                // routes match on host and path alone, so a request without a key is still served.
                case "identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken": return SignInWithCustomToken(body);
                case "identitytoolkit.googleapis.com/v1/accounts:lookup": return Lookup(body);
                case "securetoken.googleapis.com/v1/token": return RefreshToken(body);
                case "functions.publishing.example/publish-story": return Publishing(action, query, authorization, body);
                case "feedback.example/submit-complaint" when method == "POST": return Complaint(body);
            }
            if (host == "storage.publishing.example" && path.StartsWith("/media/") && method == "PUT")
                return StoreMedia(path.Substring("/media/".Length), lengthRange, body);
            if (host == "reader-site.example" && path.StartsWith("/s/") && method == "GET")
                return ReadStory(path);
            return Reply.Error(404, $"The stand-in has no service at {host}{path}.");
        }

        // ── sign-in ─────────────────────────────────────────────────────────────────

        private Reply Redeem(byte[] body)
        {
            string code = (Field(body, "code") ?? "").Trim().ToUpperInvariant();
            if (code.Length == 0 || code != _code)
                return Reply.Error(400, "That code didn't work. Sign in on the MiriRo site again for a fresh code.");
            string token = "ct-" + Guid.NewGuid().ToString("N");
            _customTokens[token] = DateTime.UtcNow.AddMinutes(10);
            return Reply.Ok(new JsonObject { ["custom_token"] = token });
        }

        private Reply SignInWithCustomToken(byte[] body)
        {
            string token = Field(body, "token");
            // A real Firebase custom token is a signed JWT, checked by its signature and valid for
            // at most an hour. Here it is an opaque string issued by Redeem, looked up in
            // _customTokens, and valid for ten minutes.
            if (token == null || !_customTokens.TryGetValue(token, out DateTime until) || DateTime.UtcNow > until)
                return Reply.GoogleError("INVALID_CUSTOM_TOKEN");
            // A custom token signs in once.
            _customTokens.Remove(token);
            string refresh = "rt-" + Guid.NewGuid().ToString("N");
            _account.RefreshTokens.Add(refresh);
            string idToken = NewIdToken();
            return Reply.Ok(new JsonObject
            {
                ["kind"] = "identitytoolkit#VerifyCustomTokenResponse",
                ["idToken"] = idToken,
                ["refreshToken"] = refresh,
                ["expiresIn"] = ID_TOKEN_SECONDS.ToString(),
                ["isNewUser"] = false,
            });
        }

        private Reply Lookup(byte[] body)
        {
            if (!ValidIdToken(Field(body, "idToken"))) return Reply.GoogleError("INVALID_ID_TOKEN");
            // Google's lookup gives each user many more fields, such as emailVerified and
            // providerUserInfo. This answer carries only localId and email.
            return Reply.Ok(new JsonObject
            {
                ["users"] = new JsonArray(new JsonObject { ["localId"] = _account.Uid, ["email"] = _account.Email }),
            });
        }

        private Reply RefreshToken(byte[] body)
        {
            Dictionary<string, string> form = ParseForm(Encoding.UTF8.GetString(body));
            if (!form.TryGetValue("grant_type", out string grant) || grant != "refresh_token")
                return Reply.GoogleError("INVALID_GRANT_TYPE");
            if (!form.TryGetValue("refresh_token", out string refresh) || !_account.RefreshTokens.Contains(refresh))
                return Reply.GoogleError("INVALID_REFRESH_TOKEN");
            // Google's securetoken endpoint also returns project_id. This answer leaves it out.
            return Reply.Ok(new JsonObject
            {
                ["id_token"] = NewIdToken(),
                ["refresh_token"] = refresh,
                ["expires_in"] = ID_TOKEN_SECONDS.ToString(),
                ["token_type"] = "Bearer",
                ["user_id"] = _account.Uid,
            });
        }

        private Reply PenNames(string authorization)
        {
            if (!Authorized(authorization)) return Reply.Error(401, "Sign in again.");
            var names = new JsonArray();
            foreach (string pen in _account.PenNames) names.Add(new JsonObject { ["slug"] = Slug(pen), ["pen_name"] = pen });
            return Reply.Ok(new JsonObject { ["ok"] = true, ["pen_names"] = names });
        }

        private string NewIdToken()
        {
            // Real Firebase ID tokens are signed JWTs whose claims a client can decode. These are
            // opaque strings that only ValidIdToken can judge, by looking them up in IdTokens.
            string token = "idt-" + Guid.NewGuid().ToString("N");
            _account.IdTokens[token] = DateTime.UtcNow.AddSeconds(ID_TOKEN_SECONDS);
            Save("account.json", _account);
            return token;
        }

        private bool ValidIdToken(string token) =>
            token != null && _account.IdTokens.TryGetValue(token, out DateTime until) && DateTime.UtcNow < until;

        private bool Authorized(string authorization) =>
            authorization != null && authorization.StartsWith("Bearer ") && ValidIdToken(authorization.Substring(7));

        // ── publishing ──────────────────────────────────────────────────────────────

        private Reply Publishing(string action, Dictionary<string, string> query, string authorization, byte[] body)
        {
            if (!Authorized(authorization)) return Reply.Error(401, "Sign in again.");
            if (NotSetUpForPublishing) return Reply.Error(403, SET_UP_ERROR);
            if (action == "can_publish") return Reply.Ok(new JsonObject { ["ok"] = true });
            if (action == "media_check") return MediaCheck(body);

            query.TryGetValue("story_id", out string storyId);
            if (string.IsNullOrEmpty(storyId) || storyId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || storyId.StartsWith("."))
                return Reply.Error(400, "The request names no story.");
            string folder = Path.Combine(DataDir, "stories", storyId);
            bool online = File.Exists(Path.Combine(folder, "story.json"));
            switch (action)
            {
                case null:
                case "":
                    return Publish(folder, storyId, query, body);
                case "describe":
                    if (!online) return Reply.Error(404, "That story isn't online.");
                    JsonObject story = Load<JsonObject>(Path.Combine("stories", storyId, "story.json"));
                    story["blurb"] = Field(body, "blurb") ?? "";
                    Save(Path.Combine("stories", storyId, "story.json"), story);
                    return Reply.Ok(new JsonObject { ["ok"] = true });
                case "unpublish":
                    if (!online) return Reply.Error(404, "That story isn't online.");
                    Directory.Delete(folder, true);
                    return Reply.Ok(new JsonObject { ["ok"] = true });
                case "unpublish_chapter":
                    query.TryGetValue("chapter_id", out string chapter);
                    string file = Path.Combine(folder, "chapters", (chapter ?? "") + ".json");
                    if (string.IsNullOrEmpty(chapter) || chapter.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
                        return Reply.Error(404, "That chapter isn't online.");
                    File.Delete(file);
                    return Reply.Ok(new JsonObject { ["ok"] = true });
            }
            return Reply.Error(400, $"Unknown action '{action}'.");
        }

        /// <summary>The media files the story uses that are not kept yet, each with the link to upload it to.</summary>
        private Reply MediaCheck(byte[] body)
        {
            var missing = new JsonArray();
            int online = 0;
            JsonArray files = Parse(body)?["files"] as JsonArray ?? new JsonArray();
            foreach (JsonNode file in files)
            {
                string name = (string)file?["name"];
                string sha = (string)file?["sha256"];
                long bytes = (long?)file?["bytes"] ?? 0;
                if (name == null || sha == null) return Reply.Error(400, "A media entry lacks its name or hash.");
                string stored = sha.ToLowerInvariant() + Path.GetExtension(name).ToLowerInvariant();
                if (File.Exists(Path.Combine(DataDir, "media", stored))) { online++; continue; }
                missing.Add(new JsonObject
                {
                    ["name"] = name,
                    ["url"] = "https://storage.publishing.example/media/" + stored,
                    ["content_type"] = ContentType(stored),
                    ["cache_control"] = "public, max-age=31536000, immutable",
                    ["length_range"] = $"{bytes},{bytes}",
                });
            }
            return Reply.Ok(new JsonObject { ["ok"] = true, ["online"] = online, ["missing"] = missing });
        }

        private Reply StoreMedia(string stored, string lengthRange, byte[] body)
        {
            string sha = Path.GetFileNameWithoutExtension(stored);
            if (stored.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || sha.Length != 64)
                return Reply.Error(400, "Not a media name.");
            // As with signed uploads, the body must be the file the name promises.
            if (Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant() != sha)
                return Reply.Error(400, "The upload doesn't match its hash.");
            string[] range = (lengthRange ?? "").Split(',');
            if (range.Length == 2 && long.TryParse(range[0], out long min) && long.TryParse(range[1], out long max)
                && (body.Length < min || body.Length > max))
                return Reply.Error(400, "The upload's size is outside the allowed range.");
            Directory.CreateDirectory(Path.Combine(DataDir, "media"));
            File.WriteAllBytes(Path.Combine(DataDir, "media", stored), body);
            return Reply.Ok(new JsonObject());
        }

        /// <summary>
        /// Keeps an uploaded bundle: globals, characters and media map replace the kept ones; chapters are added
        /// or replaced one by one, so a one-chapter update leaves the others online.
        /// </summary>
        private Reply Publish(string folder, string storyId, Dictionary<string, string> query, byte[] body)
        {
            query.TryGetValue("pen_name", out string pen);
            query.TryGetValue("story_name", out string storyName);
            if (string.IsNullOrWhiteSpace(pen) || string.IsNullOrWhiteSpace(storyName))
                return Reply.Error(400, "Every published story needs a name and a pen name.");

            var entries = new Dictionary<string, byte[]>();
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(body), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Folder entries carry nothing.
                        if (entry.FullName.EndsWith("/")) continue;
                        using (var memory = new MemoryStream())
                        {
                            entry.Open().CopyTo(memory);
                            entries[entry.FullName] = memory.ToArray();
                        }
                    }
                }
            }
            catch (InvalidDataException)
            {
                return Reply.Error(400, "The upload isn't a story bundle.");
            }
            if (!entries.ContainsKey("globals.json")) return Reply.Error(400, "The bundle has no globals.json.");

            // Every media file the story names must have been uploaded first.
            if (entries.TryGetValue("media.json", out byte[] mediaMap) && Parse(mediaMap) is JsonObject map)
            {
                foreach (KeyValuePair<string, JsonNode> media in map)
                {
                    if (!File.Exists(Path.Combine(DataDir, "media", (string)media.Value ?? "")))
                        return Reply.Error(409, "Some pictures or sounds haven't arrived yet.");
                }
            }

            if (!_account.PenNames.Contains(pen))
            {
                if (_account.PenNames.Count >= MAX_PEN_NAMES)
                    return Reply.Error(400, $"An account can hold only {MAX_PEN_NAMES} pen names.");
                _account.PenNames.Add(pen);
                Save("account.json", _account);
            }

            JsonObject story = Load<JsonObject>(Path.Combine("stories", storyId, "story.json")) ?? new JsonObject();
            Directory.CreateDirectory(Path.Combine(folder, "chapters"));
            foreach (KeyValuePair<string, byte[]> entry in entries)
            {
                string name = entry.Key.Replace('\\', '/');
                bool chapter = name.StartsWith("chapters/") && name.IndexOf('/', 9) < 0;
                if (name.Contains("..") || (name.Contains('/') && !chapter)) continue;
                File.WriteAllBytes(Path.Combine(folder, name), entry.Value);
            }

            string url = $"https://reader-site.example/s/{Slug(pen)}/{Slug(storyName)}";
            story["story_id"] = storyId;
            story["story_name"] = storyName;
            story["pen_name"] = pen;
            story["url"] = url;
            story["install_uuid"] = query.TryGetValue("install_uuid", out string install) ? install : "";
            story["account_uid"] = _account.Uid;
            story["published"] = DateTime.UtcNow.ToString("o");
            Save(Path.Combine("stories", storyId, "story.json"), story);
            return Reply.Ok(new JsonObject { ["ok"] = true, ["url"] = url });
        }

        /// <summary>The reader's link: the kept story with its chapter ids, or 404 once it is taken down.</summary>
        private Reply ReadStory(string path)
        {
            string stories = Path.Combine(DataDir, "stories");
            if (Directory.Exists(stories))
            {
                foreach (string folder in Directory.GetDirectories(stories))
                {
                    JsonObject story = Load<JsonObject>(Path.Combine("stories", Path.GetFileName(folder), "story.json"));
                    if (story == null || (string)story["url"] != "https://reader-site.example" + path) continue;
                    var chapters = new JsonArray();
                    foreach (string file in Directory.GetFiles(Path.Combine(folder, "chapters"), "*.json").OrderBy(f => f))
                        chapters.Add(Path.GetFileNameWithoutExtension(file));
                    story["chapters"] = chapters;
                    story["ok"] = true;
                    return Reply.Ok(story);
                }
            }
            return Reply.Error(404, "This story isn't online.");
        }

        // ── feedback ────────────────────────────────────────────────────────────────

        private Reply Complaint(byte[] body)
        {
            JsonNode complaint = Parse(body);
            if (complaint == null || string.IsNullOrWhiteSpace((string)complaint["text"]))
                return Reply.Error(400, "A complaint needs its text.");
            string folder = Path.Combine(DataDir, "feedback");
            Directory.CreateDirectory(folder);
            string name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _complaints)}.json";
            File.WriteAllBytes(Path.Combine(folder, name), body);
            return Reply.Ok(new JsonObject { ["ok"] = true });
        }

        // ── helpers ─────────────────────────────────────────────────────────────────

        private static JsonNode Parse(byte[] body)
        {
            try { return JsonNode.Parse(body); }
            catch (JsonException) { return null; }
        }

        private static string Field(byte[] body, string name) => Parse(body) is JsonObject o && o[name] is JsonValue v
            && v.TryGetValue(out string s) ? s : null;

        private static Dictionary<string, string> ParseForm(string form)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in form.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                fields[key] = equals < 0 ? "" : WebUtility.UrlDecode(pair.Substring(equals + 1));
            }
            return fields;
        }

        private static string Slug(string text)
        {
            var slug = new StringBuilder();
            foreach (char c in text.Trim().ToLowerInvariant())
                slug.Append(char.IsLetterOrDigit(c) ? c : '-');
            return slug.ToString().Trim('-');
        }

        private static string ContentType(string name)
        {
            switch (Path.GetExtension(name))
            {
                case ".webp": return "image/webp";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".mp3": return "audio/mpeg";
                case ".ogg": return "audio/ogg";
                case ".wav": return "audio/wav";
                case ".m4a": return "audio/mp4";
                default: return "application/octet-stream";
            }
        }

        private T Load<T>(string relative) where T : class
        {
            string path = Path.Combine(DataDir, relative);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
        }

        private void Save(string relative, object value)
        {
            string path = Path.Combine(DataDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(value, value.GetType(), new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
