// Engine stand-in (Unity): UnityEngine.Networking — UnityWebRequest over one shared HttpClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        byte[] _data;

        public byte[] data => _data;
        public virtual string text => _data == null ? "" : Encoding.UTF8.GetString(_data);
        public bool isDone { get; internal set; }

        internal void Receive(byte[] bytes) { _data = bytes; isDone = true; }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest != null && webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource _cts;
        volatile bool _done, _disposed;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => _done;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method ?? "GET"; }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value ?? ""));
        }

        string GetRequestHeader(string name)
        {
            foreach (var h in _headers) if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value;
            return null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            if (_cts != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its fields cannot be altered");
            _cts = new CancellationTokenSource();
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = _cts.Token;
            Task.Run(() => Run(token));
            return op;
        }

        async Task Run(CancellationToken token)
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                string contentTypeHeader = GetRequestHeader("Content-Type");
                if (uploadHandler?.data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data);
                    string ct = contentTypeHeader ?? uploadHandler.contentType ?? "application/octet-stream";
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                }
                foreach (var h in _headers)
                {
                    if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var resp = await Http.SendAsync(msg, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);
                byte[] body = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                responseCode = (long)resp.StatusCode;
                downloadHandler?.Receive(body);
                if (responseCode >= 200 && responseCode < 300) result = Result.Success;
                else
                {
                    string reason = resp.ReasonPhrase;
                    if (string.IsNullOrEmpty(reason)) reason = resp.StatusCode.ToString();
                    error = $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {responseCode} {reason}";
                    result = Result.ProtocolError;
                }
            }
            catch (OperationCanceledException)
            {
                error = _disposed ? "Request aborted" : "Request timeout";
                result = Result.ConnectionError;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
            finally { _done = true; }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (!_done) _cts?.Cancel();
            // Handlers are always disposed here; Unity disposes them only while
            // disposeUploadHandlerOnDispose and disposeDownloadHandlerOnDispose are true, their
            // default.
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
