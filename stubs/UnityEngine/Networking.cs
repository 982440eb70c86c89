// Stand-in for UnityEngine.Networking.UnityWebRequest on HttpClient. When the setting GAME_SERVER_URL is set
// (e.g. http://127.0.0.1:5080), every request goes to that server with its path and query kept: no request
// ever reaches a host that the game names. The operation completes on the main thread (the frame loop).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public partial class DownloadHandlerBuffer : DownloadHandler { }

    public partial class UploadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { bytes = data; }
    }

    public partial class CertificateHandler : IDisposable
    {
        /// <summary>
        /// Nothing in this stub calls ValidateCertificate, because SendWebRequest never reads
        /// certificateHandler. HTTPS checks are therefore HttpClient's own, whereas Unity asks an
        /// assigned handler to accept or reject the server certificate.
        /// </summary>
        protected virtual bool ValidateCertificate(byte[] certificateData) => true;
        public void Dispose() { }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal void Finish() => Complete();
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbDELETE = "DELETE", kHttpVerbHEAD = "HEAD", kHttpVerbCREATE = "CREATE";

        /// <summary>
        /// One shared client follows redirects up to the handler's own limit. The redirectLimit and
        /// useHttpContinue properties below are stored but never read by SendWebRequest, while
        /// Unity applies both to the request.
        /// </summary>
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        CancellationTokenSource cancel;
        bool sent;

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.AbsoluteUri; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        public int redirectLimit { get; set; } = 32;
        public bool useHttpContinue { get; set; } = true;
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        /// <summary>
        /// Progress jumps from 0 to 1 when the request finishes, with none of the partial values
        /// Unity reports during a transfer.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.data?.Length ?? 0);

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, string body) => Put(uri, Encoding.UTF8.GetBytes(body));
        public static UnityWebRequest Put(string uri, byte[] body) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(body));
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")));
            r.SetRequestHeader("Content-Type", contentType);
            return r;
        }
        public static UnityWebRequest PostWwwForm(string uri, string form) => Post(uri, form, "application/x-www-form-urlencoded");
        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");
        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace("+", " "));

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name");
            requestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        /// <summary>The URL actually requested: the GAME_SERVER_URL server, path and query kept, when the setting is set.</summary>
        public static string Redirect(string original)
        {
            var server = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
            if (string.IsNullOrEmpty(server) || !Uri.TryCreate(original, UriKind.Absolute, out var u)) return original;
            return server.TrimEnd('/') + u.PathAndQuery;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again");
            sent = true;
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            var context = SynchronizationContext.Current;
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var message = new HttpRequestMessage(new HttpMethod(method), Redirect(url));
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            foreach (var h in requestHeaders)
            {
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    message.Content.Headers.Remove("Content-Type");
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", h.Value);
                }
                else if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            var token = cancel.Token;
            Task.Run(async () =>
            {
                Action finish;
                try
                {
                    using var response = await client.SendAsync(message, token).ConfigureAwait(false);
                    var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
                    int code = (int)response.StatusCode;
                    finish = () =>
                    {
                        responseCode = code;
                        responseHeaders = headers;
                        if (downloadHandler != null) { downloadHandler.bytes = body; downloadHandler.isDone = true; }
                        if (code >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + code + " " + response.ReasonPhrase; }
                        else result = Result.Success;
                    };
                }
                catch (OperationCanceledException)
                {
                    bool aborted = abortedFlag;
                    finish = () => { result = Result.ConnectionError; error = aborted ? "Request aborted" : "Request timeout"; };
                }
                catch (Exception)
                {
                    // Every failure other than cancellation gets this one message, where Unity
                    // reports the specific cause, such as a host name that cannot be resolved.
                    finish = () => { result = Result.ConnectionError; error = "Cannot connect to destination host"; };
                }
                void Done() { finish(); isDone = true; op.Finish(); }
                // If the thread that called SendWebRequest has no SynchronizationContext, results
                // are written and completed handlers run on a thread-pool thread, unlike Unity,
                // which completes on the main thread.
                if (context != null) context.Post(_ => Done(), null); else Done();
            });
            return op;
        }

        volatile bool abortedFlag;
        public void Abort() { abortedFlag = true; try { cancel?.Cancel(); } catch (ObjectDisposedException) { } }
        /// <summary>
        /// Dispose does nothing here: the dispose…OnDispose flags are ignored and neither the
        /// handlers nor the cancellation source are released, whereas Unity disposes the handlers
        /// those flags select.
        /// </summary>
        public void Dispose() { }
    }

    public partial class WWWForm
    {
        readonly List<string> fields = new List<string>();
        public void AddField(string name, string value) => fields.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? ""));
        public void AddField(string name, int value) => AddField(name, value.ToString());
        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields));
    }
}
