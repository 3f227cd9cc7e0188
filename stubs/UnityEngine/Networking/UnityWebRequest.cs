// Stand-in for Unity's UnityWebRequest(Multimedia): HTTP through HttpClient, file:// from disk, finishing on the main thread. Part of the engine stand-in (see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Requests whose download handler turns the body into media.</summary>
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }

    /// <summary>Returned by SendWebRequest; done when the request has finished.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    /// <summary>
    /// The transfer runs on a thread-pool task; its outcome is applied, and completed raised, at
    /// the start of the next frame (Input.NewFrame calls <see cref="CompleteFinished"/>), so
    /// callbacks run on the main thread as in Unity.
    /// Setting: when the environment variable PT_SERVICE_HOST holds a base URL (for example
    /// "http://127.0.0.1:5199"), requests to any https host other than localhost/127.0.0.1 go
    /// there instead, keeping path and query, with header X-Original-Host naming the host asked
    /// for, so a local stand-in server can answer the project's online services.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private const string SERVICE_HOST_VARIABLE = "PT_SERVICE_HOST";

        private static readonly HttpClient _client = new HttpClient(new HttpClientHandler { UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        private static readonly ConcurrentQueue<UnityWebRequest> _finished = new ConcurrentQueue<UnityWebRequest>();

        private readonly string _url;
        private readonly string _method;
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private UnityWebRequestAsyncOperation _operation;
        private CancellationTokenSource _cancel;
        private bool _disposed;

        // Written by the transfer task, applied on the main thread.
        private long _outCode;
        private byte[] _outBody;
        private Result _outResult;
        private string _outError;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request is abandoned; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        /// <summary>Null unless the request failed, worded as Unity words it.</summary>
        public string error { get; private set; }

        /// <summary>The HTTP status, or 0 when no response came.</summary>
        public long responseCode { get; private set; }

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            return new UnityWebRequest(uri, "PUT")
            {
                uploadHandler = new UploadHandlerRaw(bodyData),
                downloadHandler = new DownloadHandlerBuffer(),
            };
        }

        /// <summary>UTF-8 percent-encoding with spaces as '+', as Unity escapes.</summary>
        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public void SetRequestHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) return _operation;
            _operation = new UnityWebRequestAsyncOperation();
            if (Uri.TryCreate(_url, UriKind.Absolute, out Uri local) && local.IsFile)
            {
                Task.Run(() => ReadLocal(local.LocalPath));
                return _operation;
            }
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e)
            {
                // A malformed URL fails like Unity's does: at once, with no response.
                Fail(Result.ConnectionError, e.Message);
                return _operation;
            }
            _cancel = new CancellationTokenSource();
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(() => Transfer(message, _cancel.Token));
            return _operation;
        }

        /// <summary>Stops a transfer still running; it then ends as "Request aborted".</summary>
        public void Dispose()
        {
            _disposed = true;
            try
            {
                _cancel?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>Applies finished transfers and raises their completed events (main thread).</summary>
        internal static void CompleteFinished()
        {
            while (_finished.TryDequeue(out UnityWebRequest request))
            {
                request.responseCode = request._outCode;
                request.result = request._outResult;
                request.error = request._outError;
                if (request.downloadHandler != null) request.downloadHandler.data = request._outBody ?? new byte[0];
                try
                {
                    request._operation.Finish();
                }
                catch (Exception e)
                {
                    // A failing handler is logged, as Unity does, and the other requests still finish.
                    Debug.LogException(e);
                }
            }
        }

        private HttpRequestMessage BuildMessage()
        {
            string target = _url;
            string originalHost = null;
            string serviceHost = Environment.GetEnvironmentVariable(SERVICE_HOST_VARIABLE);
            var uri = new Uri(_url);
            if (!string.IsNullOrEmpty(serviceHost) && uri.Scheme == Uri.UriSchemeHttps
                && uri.Host != "localhost" && uri.Host != "127.0.0.1")
            {
                // The path and query are taken from the text as written, so signed URLs keep
                // their exact escaping.
                int pathStart = _url.IndexOfAny(new[] { '/', '?', '#' }, _url.IndexOf("//", StringComparison.Ordinal) + 2);
                string pathAndQuery = pathStart < 0 ? "/" : _url.Substring(pathStart);
                int fragment = pathAndQuery.IndexOf('#');
                if (fragment >= 0) pathAndQuery = pathAndQuery.Substring(0, fragment);
                if (!pathAndQuery.StartsWith("/")) pathAndQuery = "/" + pathAndQuery;
                target = serviceHost.TrimEnd('/') + pathAndQuery;
                originalHost = uri.Authority;
            }

            var message = new HttpRequestMessage(new HttpMethod(_method), target);
            byte[] body = uploadHandler?.Body;
            string contentType = null;
            foreach (KeyValuePair<string, string> header in _headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = header.Value;
            }
            if (body != null || contentType != null)
            {
                message.Content = new ByteArrayContent(body ?? new byte[0]);
                message.Content.Headers.TryAddWithoutValidation("Content-Type",
                    contentType ?? uploadHandler?.ContentType ?? "application/octet-stream");
            }
            foreach (KeyValuePair<string, string> header in _headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                // Headers HttpClient files under content (Content-*) go there, the rest on the request.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    if (message.Content == null) message.Content = new ByteArrayContent(new byte[0]);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            if (originalHost != null) message.Headers.TryAddWithoutValidation("X-Original-Host", originalHost);
            return message;
        }

        private async Task Transfer(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (HttpResponseMessage response = await _client.SendAsync(message, token).ConfigureAwait(false))
                {
                    _outCode = (long)response.StatusCode;
                    _outBody = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    if (_outCode >= 400)
                    {
                        _outResult = Result.ProtocolError;
                        _outError = $"HTTP/1.1 {_outCode} {response.ReasonPhrase}";
                    }
                    else
                    {
                        _outResult = Result.Success;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _outResult = Result.ConnectionError;
                _outError = _disposed ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                _outResult = Result.ConnectionError;
                _outError = e.InnerException is System.Net.Sockets.SocketException socket
                    && socket.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                _outResult = Result.ConnectionError;
                _outError = e.Message;
            }
            finally
            {
                _cancel.Dispose();
            }
            _finished.Enqueue(this);
        }

        /// <summary>A file:// request reads the file; a missing one answers 404, as Unity's does.</summary>
        private void ReadLocal(string path)
        {
            try
            {
                _outBody = File.ReadAllBytes(path);
                _outCode = 200;
                _outResult = Result.Success;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _outCode = 404;
                _outResult = Result.ProtocolError;
                _outError = "HTTP/1.1 404 Not Found";
            }
            _finished.Enqueue(this);
        }

        private void Fail(Result failure, string message)
        {
            _outResult = failure;
            _outError = message;
            _finished.Enqueue(this);
        }
    }
}
