// Stand-in for Unity (UnityEngine.Networking): UnityWebRequest doing real HTTP through HttpClient.
// The request runs on the thread pool; the operation completes on the main thread during a frame's Update phase.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result also has a DataProcessingError value; this stub has no such value, so no
        /// request here ever ends with it.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        CancellationTokenSource m_Abort;
        UnityWebRequestAsyncOperation m_Operation;
        volatile bool m_Aborted;
        bool m_Disposed;
        string m_Url;
        string m_Method = kHttpVerbGET;
        int m_Timeout;
        UploadHandler m_UploadHandler;
        DownloadHandler m_DownloadHandler;

        public UnityWebRequest(string url, string method) { m_Url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            m_Url = url; this.method = method; m_DownloadHandler = downloadHandler; m_UploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public string method
        {
            get => m_Method;
            set
            {
                CheckModifiable();
                if (string.IsNullOrEmpty(value)) throw new ArgumentException("Cannot set a UnityWebRequest's method to an empty or null string");
                m_Method = value.ToUpperInvariant();
            }
        }
        // Seconds; 0 means no timeout.
        public int timeout { get => m_Timeout; set { CheckModifiable(); m_Timeout = Math.Max(0, value); } }
        public UploadHandler uploadHandler { get => m_UploadHandler; set { CheckModifiable(); m_UploadHandler = value; } }
        public DownloadHandler downloadHandler { get => m_DownloadHandler; set { CheckModifiable(); m_DownloadHandler = value; } }

        void CheckModifiable()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its properties cannot be changed");
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
            CheckModifiable();
            m_RequestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            var headers = m_ResponseHeaders;
            return headers != null && name != null && headers.TryGetValue(name, out string v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again");
            var op = new UnityWebRequestAsyncOperation(this);
            m_Operation = op;
            m_Abort = new CancellationTokenSource();
            WebRequestPump.EnsureHooked();
            var token = m_Abort.Token;
            Task.Run(() => RunAsync(token));
            return op;
        }

        public void Abort()
        {
            if (m_Operation == null || isDone) return;
            m_Aborted = true;
            try { m_Abort?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            Abort();
            m_Disposed = true;
            if (disposeDownloadHandlerOnDispose) m_DownloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) m_UploadHandler?.Dispose();
        }

        async Task RunAsync(CancellationToken abortToken)
        {
            Result res;
            string err = null;
            long code = 0;
            Dictionary<string, string> headers = null;
            byte[] body = null;
            string contentType = null;
            using var timeoutCts = new CancellationTokenSource();
            if (m_Timeout > 0) timeoutCts.CancelAfter(TimeSpan.FromSeconds(m_Timeout));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(abortToken, timeoutCts.Token);
            try
            {
                // Only http and https are accepted here, so a file URI ends as a ConnectionError
                // with "Cannot connect to destination host"; Unity's UnityWebRequest can also read
                // file URIs.
                if (!Uri.TryCreate(m_Url, UriKind.Absolute, out Uri target) || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                {
                    Finish(Result.ConnectionError, "Cannot connect to destination host", 0, null, null, null);
                    return;
                }
                using var message = new HttpRequestMessage(new HttpMethod(m_Method), target);
                byte[] upload = m_UploadHandler?.data;
                string uploadType = null;
                if (upload != null)
                {
                    message.Content = new ByteArrayContent(upload);
                    uploadType = m_UploadHandler.contentType ?? "application/octet-stream";
                }
                foreach (var pair in m_RequestHeaders)
                {
                    if (string.Equals(pair.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) { uploadType = pair.Value; continue; }
                    if (!message.Headers.TryAddWithoutValidation(pair.Key, pair.Value))
                        message.Content?.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                }
                if (message.Content != null && uploadType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadType);

                using HttpResponseMessage response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
                code = (long)response.StatusCode;
                headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                contentType = response.Content.Headers.ContentType?.ToString();
                body = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
                if (code >= 400)
                {
                    res = Result.ProtocolError;
                    err = "HTTP/1.1 " + code + " " + ReasonPhrase(response);
                }
                else res = Result.Success;
            }
            catch (OperationCanceledException)
            {
                res = Result.ConnectionError;
                err = m_Aborted || abortToken.IsCancellationRequested ? "Request aborted" : "Request timeout";
                if (headers == null) code = 0;
            }
            catch (HttpRequestException e)
            {
                res = Result.ConnectionError;
                err = e.InnerException is SocketException se && se.SocketErrorCode == SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
                if (headers == null) code = 0;
            }
            catch (Exception)
            {
                res = Result.ConnectionError;
                err = "Cannot connect to destination host";
                if (headers == null) code = 0;
            }
            Finish(res, err, code, headers, body, contentType);
        }

        static string ReasonPhrase(HttpResponseMessage response)
        {
            if (!string.IsNullOrEmpty(response.ReasonPhrase)) return response.ReasonPhrase;
            string name = response.StatusCode.ToString();
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }

        // Called on a pool thread; the visible state changes on the main thread.
        void Finish(Result res, string err, long code, Dictionary<string, string> headers, byte[] body, string contentType)
        {
            WebRequestPump.Enqueue(() =>
            {
                if (isDone) return;
                if (m_Aborted && res != Result.ConnectionError) { res = Result.ConnectionError; err = "Request aborted"; }
                responseCode = code;
                m_ResponseHeaders = headers;
                if (body != null && !m_Disposed) m_DownloadHandler?.Receive(body, contentType);
                result = res;
                error = err;
                isDone = true;
                m_Abort?.Dispose();
                m_Abort = null;
                m_Operation.Complete();
            });
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; internal set; }
    }

    // Hands finished requests to the main thread once a frame (Update phase).
    static class WebRequestPump
    {
        static readonly ConcurrentQueue<Action> Pending = new ConcurrentQueue<Action>();
        static readonly object Gate = new object();
        static bool s_Hooked;

        internal static void EnsureHooked()
        {
            lock (Gate)
            {
                if (s_Hooked) return;
                s_Hooked = true;
                EngineLoop.Register(EngineLoop.Phase.Update, Drain);
                EngineLoop.Resetting += () => { while (Pending.TryDequeue(out _)) { } };
            }
        }

        internal static void Enqueue(Action completion) => Pending.Enqueue(completion);

        static void Drain()
        {
            int count = Pending.Count;
            for (int i = 0; i < count && Pending.TryDequeue(out Action completion); i++)
            {
                try { completion(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
