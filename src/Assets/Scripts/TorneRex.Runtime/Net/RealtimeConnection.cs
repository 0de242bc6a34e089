/*
 * Keeps one WebSocket open to the server's /ws path and hands each complete text message to a
 * callback. Connect stores the callback and URL and starts RunLoop, which connects, gathers frames
 * into whole messages and queues them. After a drop it waits and retries with a doubling delay.
 * Update drains the queue on the main thread, Send writes one text message at a time under a lock,
 * and OnDestroy stops the loop and aborts the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TorneRex.Sim
{
    /// <summary>
    /// The realtime socket: JSON text over a WebSocket, authenticated with the access token passed to
    /// <see cref="Connect"/>, with exponential-backoff reconnect. RECEIVE runs on a background task; messages
    /// are QUEUED and only dispatched on the main thread in <see cref="Update"/>, so subscribers stay on the
    /// Unity main thread.
    /// </summary>
    public sealed class RealtimeConnection : MonoBehaviour
    {
        private readonly ConcurrentQueue<string> _incoming = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private Action<string> _onMessage;
        private string _url;
        private bool _wantConnected;
        private ClientWebSocket _ws;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Also true while the first connect attempt is still in progress.
        /// </summary>
        public bool Reconnecting => _wantConnected && !Connected;

        private static string ToWsUrl(string serverUrl, string accessToken)
        {
            var ws = serverUrl.Replace("https://", "wss://").Replace("http://", "ws://").TrimEnd('/');
            return string.IsNullOrEmpty(accessToken) ? ws + "/ws"
                : $"{ws}/ws?access_token={Uri.EscapeDataString(accessToken)}";
        }

        public bool Connected => _ws != null && _ws.State == WebSocketState.Open;

        /// <summary>
        /// Runs on the main thread, so onMessage is never called from the receive task.
        /// </summary>
        private void Update()
        {
            while (_incoming.TryDequeue(out var msg)) _onMessage?.Invoke(msg);
        }

        public void Connect(string serverUrl, string accessToken, Action<string> onMessage)
        {
            _onMessage = onMessage;
            _url = ToWsUrl(serverUrl, accessToken);
            _wantConnected = true;
            _cts = new CancellationTokenSource();
            _ = RunLoop();
        }

        private async Task RunLoop()
        {
            // Retry delays run 1, 2, 4, 8, then stay at 10 seconds. A successful connect resets
            // the delay to 1.
            float backoff = 1f;
            // Messages longer than the 16 KB buffer arrive in several reads and are joined in sb
            // until EndOfMessage.
            var buf = new byte[16 * 1024];
            var sb = new StringBuilder();
            while (_wantConnected && _cts != null && !_cts.IsCancellationRequested)
            {
                try
                {
                    sb.Clear();      // a message cut off by the drop is not glued to the next one
                    // The previous socket is disposed before a new one replaces it on each
                    // reconnect.
                    _ws?.Dispose();
                    _ws = new ClientWebSocket();
                    await _ws.ConnectAsync(new Uri(_url), _cts.Token);
                    // Only the part before '?' is logged, so the token query is not printed.
                    Debug.Log("[TorneRex][WS] connected " + _url.Split('?')[0]);
                    backoff = 1f;
                    while (_ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
                    {
                        var res = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token);
                        // A server close ends the inner loop, and the outer loop then waits and
                        // reconnects.
                        if (res.MessageType == WebSocketMessageType.Close) break;
                        if (res.Count > 0) sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                        if (res.EndOfMessage)
                        {
                            if (sb.Length > 0) _incoming.Enqueue(sb.ToString());
                            sb.Clear();
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e) { Debug.LogWarning($"[TorneRex][WS] {e.Message} — reconnecting in {backoff:0}s"); }
                if (!_wantConnected || _cts == null || _cts.IsCancellationRequested) break;
                // Cancellation during the wait throws, which ends the loop.
                try { await Task.Delay((int)(backoff * 1000f), _cts.Token); } catch { break; }
                backoff = Mathf.Min(backoff * 2f, 10f);
            }
        }

        public async void Send(string json)
        {
            if (!Connected) return;
            var bytes = Encoding.UTF8.GetBytes(json);
            // The semaphore makes concurrent calls send one after another instead of overlapping
            // on the socket.
            await _sendLock.WaitAsync();
            try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token); }
            catch (Exception e) { Debug.LogWarning("[TorneRex][WS] send failed: " + e.Message); }
            finally { _sendLock.Release(); }
        }

        private void OnDestroy()
        {
            // Clearing _wantConnected before cancelling makes RunLoop exit instead of scheduling
            // another retry.
            _wantConnected = false;
            try { _cts?.Cancel(); _ws?.Abort(); _ws?.Dispose(); } catch { }
        }
    }
}
