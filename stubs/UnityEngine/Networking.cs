// Stand-in for Unity's UnityEngine.Networking: real requests through .NET, or files under MINDNIGHT_WEB_ROOT.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public Result result { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        // With MINDNIGHT_WEB_ROOT=<folder>, https://host/path is read from <folder>/host/path.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            string root = Environment.GetEnvironmentVariable("MINDNIGHT_WEB_ROOT");
            if (string.IsNullOrEmpty(root)) ThreadPool.QueueUserWorkItem(_ => { Fetch(); op.Complete(); });
            else { ReadLocal(root); op.Complete(); }
            return op;
        }

        void ReadLocal(string root)
        {
            var u = new Uri(url);
            string file = Path.Combine(root, u.Host, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
            if (File.Exists(file)) Finish(File.ReadAllBytes(file), Result.Success, null);
            else Finish(null, Result.ProtocolError, "HTTP/1.1 404 Not Found");
        }

        void Fetch()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                if (timeout > 0) req.Timeout = timeout * 1000;
                using (var resp = (HttpWebResponse)req.GetResponse()) Finish(Read(resp), Result.Success, null);
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                Finish(Read(r), Result.ProtocolError, "HTTP/1.1 " + (int)r.StatusCode + " " + r.StatusDescription);
            }
            catch (Exception e) { Finish(null, Result.ConnectionError, e.Message); }
        }

        static byte[] Read(WebResponse r)
        {
            using (var s = r.GetResponseStream())
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        void Finish(byte[] body, Result res, string err)
        {
            error = err;
            if (downloadHandler != null) downloadHandler.m_Data = body ?? new byte[0];
            result = res;
        }

        public void Dispose() { }
    }
}
