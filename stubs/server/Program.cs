// Stand-in for the TorneRex game server and the Supabase sign-in service, which can't run here: one ASP.NET Core
// program, all state in memory, seeded at start from seed.json beside it, listening on http://127.0.0.1:5099
// (--urls changes it). It answers in the client's own DTO shapes (serialized with UnityEngine.JsonUtility).
// Each area is a static class with `public static void Map(WebApplication app)` in a file of its own; Build maps
// every such class. Game paths need `Authorization: Bearer <access token>` (the socket: ?access_token=).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorneRex.Server
{
    public static class ServerHost
    {
        public const string DefaultUrl = "http://127.0.0.1:5099";

        /// <summary>Paths answered without a token: the sign-in service, and what the worker and art cache fetch.</summary>
        public static readonly List<string> OpenPaths = new List<string> { "/auth/v1/", "/catalog", "/art/", "/worker/" };

        public static void Main(string[] args)
        {
            var app = Build(args, null);
            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("[server] listening on " + string.Join(", ", app.Urls)));
            app.Run();
        }

        /// <summary>Runs the stand-in inside this process on a loopback port (0 = a free one).
        /// Returns its URL (no trailing slash) and the action that stops it (its state goes with it).</summary>
        public static (string url, Action stop) Start(int port = 0)
        {
            var app = Build(Array.Empty<string>(), "http://127.0.0.1:" + port);
            app.StartAsync().GetAwaiter().GetResult();
            var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/');
            return (url, () => { app.StopAsync().GetAwaiter().GetResult(); ((IDisposable)app).Dispose(); });
        }

        public static WebApplication Build(string[] args, string url)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (url != null || string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(url ?? DefaultUrl);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
            builder.Services.AddSingleton(new State(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            var app = builder.Build();
            var state = app.Services.GetRequiredService<State>();
            app.UseWebSockets();
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "";
                if (!OpenPaths.Any(p => path.StartsWith(p, StringComparison.Ordinal)))
                {
                    var auth = ctx.Request.Headers.Authorization.ToString();
                    var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : ctx.Request.Query["access_token"].ToString();
                    var acc = state.ByAccessToken(token);
                    if (acc == null)
                    {
                        ctx.Response.StatusCode = 401;
                        ctx.Response.ContentType = "application/json";
                        await ctx.Response.WriteAsync("{\"error\":\"UNAUTHORIZED\",\"message\":\"unknown or expired token\"}");
                        return;
                    }
                    ctx.Items[typeof(Account)] = acc;
                }
                await next();
            });
            app.Map("/ws", ctx => Socket(ctx, state, app.Lifetime.ApplicationStopping));
            foreach (var t in typeof(ServerHost).Assembly.GetTypes().OrderBy(t => t.Name))
                t.GetMethod("Map", BindingFlags.Public | BindingFlags.Static, new[] { typeof(WebApplication) })?.Invoke(null, new object[] { app });
            return app;
        }

        /// <summary>The realtime socket: one per connection, kept in the account's list while open. Text messages
        /// from the client go to the handler registered for their `type` in <see cref="State.OnMessage"/>.</summary>
        static async Task Socket(HttpContext ctx, State st, CancellationToken stopping)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var acc = ctx.Account();
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
            var conn = st.Open(acc, ws);
            var buf = new byte[16 * 1024];
            var sb = new StringBuilder();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                    if (!res.EndOfMessage) continue;
                    var json = sb.ToString();
                    sb.Clear();
                    string type = null;
                    try { type = UnityEngine.JsonUtility.FromJson<TorneRex.Sim.WsPeek>(json).type; } catch { }
                    if (type != null && st.OnMessage.TryGetValue(type, out var handle)) handle(acc, json);
                }
                if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception e) when (e is OperationCanceledException || e is WebSocketException) { }
            finally { st.Close(acc, conn); }
        }
    }
}
