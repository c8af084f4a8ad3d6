// Stand-in for the Unity engine: web requests done for real through one shared HttpClient
// (file:// URLs are read from disk). The transfer runs on a worker thread; the main thread polls
// isDone, as a coroutine yielding the operation does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        internal UnityWebRequest webRequest { get; }
        public override bool isDone => webRequest.isDone;
        public override float progress => webRequest.isDone ? 1f : webRequest.downloadProgress;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        /// <summary>
        /// Every request follows at most 32 redirects, which is Unity's default redirectLimit, but
        /// there is no redirectLimit property to change it per request as Unity has.
        /// </summary>
        static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            MaxAutomaticRedirections = 32,
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource m_Cancel;
        Task m_Task;
        volatile bool m_Done, m_Aborted;
        long m_Downloaded, m_Length = -1;
        Result m_Result = Result.InProgress;
        string m_Error;
        long m_Code = -1;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        /// <summary>
        /// Unity's DownloadHandlerBuffer is a public class that code can construct and attach
        /// itself, but here it is internal, so Get is the only way to obtain one.
        /// </summary>
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>
        /// url and method are internal and set only by the constructor, whereas Unity's
        /// UnityWebRequest exposes both publicly with setters.
        /// </summary>
        internal string url { get; }
        internal string method { get; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public bool isDone => m_Done;
        public Result result => m_Done ? m_Result : Result.InProgress;
        public string error => m_Done ? m_Error : null;
        /// <summary>The HTTP status, or -1 before a response came.</summary>
        public long responseCode => Interlocked.Read(ref m_Code);
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_Downloaded);
        public float downloadProgress
        {
            get
            {
                if (m_Done) return 1f;
                long len = Interlocked.Read(ref m_Length);
                return len > 0 ? Math.Min(1f, Interlocked.Read(ref m_Downloaded) / (float)len) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            m_Headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            var op = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            m_Task = Task.Run(Run);
            return op;
        }

        async Task Run()
        {
            var token = m_Cancel.Token;
            bool began = false;
            Result r = Result.Success;
            string err = null;
            try
            {
                if (url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    string path = new Uri(url).LocalPath;
                    if (!File.Exists(path)) { Finish(Result.ConnectionError, "Cannot connect to destination host", false); return; }
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        Interlocked.Exchange(ref m_Length, fs.Length);
                        Interlocked.Exchange(ref m_Code, 200);
                        downloadHandler?.Begin(); began = true;
                        await Copy(fs, token);
                    }
                }
                else
                {
                    using (var req = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url))
                    {
                        foreach (var h in m_Headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        using (var resp = await s_Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token))
                        {
                            Interlocked.Exchange(ref m_Code, (long)resp.StatusCode);
                            Interlocked.Exchange(ref m_Length, resp.Content.Headers.ContentLength ?? -1);
                            downloadHandler?.Begin(); began = true;
                            using (var body = await resp.Content.ReadAsStreamAsync(token))
                                await Copy(body, token);
                            if ((int)resp.StatusCode >= 400)
                            {
                                r = Result.ProtocolError;
                                err = "HTTP/" + resp.Version.ToString(2) + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                r = Result.ConnectionError;
                err = m_Aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                r = Result.ConnectionError;
                err = e.InnerException is SocketException se && se.SocketErrorCode == SocketError.HostNotFound
                    ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            catch (IOException e) when (!began || e.InnerException is SocketException || e is HttpIOException)
            {
                r = Result.ConnectionError; err = "Receiving data failed";
            }
            catch (Exception e)
            {
                r = Result.DataProcessingError; err = e.Message;
            }
            Finish(r, err, began);
        }

        async Task Copy(Stream from, CancellationToken token)
        {
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await from.ReadAsync(buf, 0, buf.Length, token)) > 0)
            {
                downloadHandler?.Receive(buf, n);
                Interlocked.Add(ref m_Downloaded, n);
            }
        }

        void Finish(Result r, string err, bool began)
        {
            try { if (began) downloadHandler?.End(r == Result.Success); }
            catch (Exception e) { if (r == Result.Success) { r = Result.DataProcessingError; err = e.Message; } }
            m_Result = r; m_Error = err;
            m_Done = true;
        }

        /// <summary>Stops a running request: result ConnectionError, error "Request aborted".</summary>
        public void Abort()
        {
            if (m_Task == null || m_Done) return;
            m_Aborted = true;
            m_Cancel.Cancel();
            // The worker closes the handler's file before the caller may reopen it.
            try { m_Task.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            m_Cancel?.Dispose();
        }
    }
}
