// Stand-in for the Unity engine (headless): UnityWebRequest and its handlers, handed on to one shared HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url, method;
        readonly DownloadHandler dh;
        readonly UploadHandler uh;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource cts;
        Task task;
        volatile bool done, aborted;
        long got;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; dh = downloadHandler; uh = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandler(), null);

        public DownloadHandler downloadHandler => dh;
        public int timeout { internal get; set; }   // seconds, 0 = none
        public bool isDone => done;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref got);
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again");
            cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            task = Task.Run(Run);
            return new UnityWebRequestAsyncOperation(this);
        }

        async Task Run()
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uh != null) msg.Content = new ByteArrayContent(uh.data ?? new byte[0]);
                foreach (var h in headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                responseCode = (long)resp.StatusCode;
                dh?.Open();
                using (var s = await resp.Content.ReadAsStreamAsync(cts.Token))
                {
                    var b = new byte[81920];
                    int n;
                    while ((n = await s.ReadAsync(b, 0, b.Length, cts.Token)) > 0) { dh?.Write(b, n); Interlocked.Add(ref got, n); }
                }
                dh?.Close(false);
                if (responseCode >= 400) { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}"; }
                else result = Result.Success;
            }
            catch (Exception e)
            {
                try { dh?.Close(aborted); } catch { }
                result = e is HttpRequestException || e is IOException || e is OperationCanceledException ? Result.ConnectionError : Result.DataProcessingError;
                error = aborted ? "Request aborted" : e is OperationCanceledException ? "Request timeout"
                    : e is HttpRequestException he ? he.HttpRequestError switch
                    {
                        HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                        HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                        _ => "Cannot connect to destination host",
                    }
                    : e.Message;
            }
            finally { done = true; }
        }

        // Stops a running request; it is done (ConnectionError, "Request aborted") when this returns.
        public void Abort()
        {
            if (task == null || done) return;
            aborted = true;
            cts.Cancel();
            try { task.Wait(5000); } catch { }
        }

        void IDisposable.Dispose() => Abort();
    }

    public class UnityWebRequestAsyncOperation : IWait
    {
        readonly UnityWebRequest req;
        internal UnityWebRequestAsyncOperation(UnityWebRequest r) { req = r; }
        bool IWait.KeepWaiting => !req.isDone;
    }

    // Keeps the body in memory (what Unity's DownloadHandlerBuffer does).
    public class DownloadHandler
    {
        readonly MemoryStream buf = new MemoryStream();
        internal DownloadHandler() { }

        public byte[] data => Data();
        public string text
        {
            get
            {
                var d = Data();
                if (d == null) return null;
                int bom = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(d, bom, d.Length - bom);
            }
        }

        internal virtual byte[] Data() => buf.ToArray();
        internal virtual void Open() { }
        internal virtual void Write(byte[] b, int n) => buf.Write(b, 0, n);
        internal virtual void Close(bool aborted) { }
    }

    // Writes the body straight to a file.
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream fs;
        public DownloadHandlerFile(string path) { this.path = path; }
        public bool removeFileOnAbort { internal get; set; }

        internal override byte[] Data() => null;
        internal override void Open()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        }
        internal override void Write(byte[] b, int n) => fs.Write(b, 0, n);
        internal override void Close(bool aborted)
        {
            fs?.Dispose(); fs = null;
            if (aborted && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
    }

    public class UploadHandler
    {
        internal byte[] data;
        internal UploadHandler() { }
    }
}
