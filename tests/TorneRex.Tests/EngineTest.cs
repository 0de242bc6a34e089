using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorneRex.Server;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneRex.Tests
{
    /// <summary>Each test starts as a fresh process would: a fresh engine, no session, PlayerPrefs in a file of its own.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected EngineTest()
        {
            // The variable is process-wide, which holds only because the assembly runs tests one
            // at a time. Dispose deletes the file.
            Environment.SetEnvironmentVariable("TORNEREX_PREFS", Path.Combine(Path.GetTempPath(), "tornerex-test-" + Guid.NewGuid() + ".json"));
            NewProcess();
        }

        /// <summary>What a restart of the program loses: the engine's objects and the game's process-wide statics.</summary>
        protected static void NewProcess()
        {
            Engine.Reset();
            // Set through reflection, the same way as SessionExpired below, which isn't public. A
            // restart must start signed out.
            typeof(AuthSession).GetProperty(nameof(AuthSession.AccessToken)).SetValue(null, null);
            typeof(AuthSession).GetProperty(nameof(AuthSession.Email)).SetValue(null, null);
            typeof(OnlineClient).GetField(nameof(OnlineClient.SessionExpired), BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Runs frames of <paramref name="dt"/> seconds until <paramref name="done"/> or the frame budget runs out.</summary>
        protected static bool RunUntil(Func<bool> done, int maxFrames = 600, float dt = 1f / 60f)
        {
            // done is checked before each frame and once after the last. RunUntil(() => false, n)
            // therefore runs exactly n frames and returns false.
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Engine.Frame(dt);
            }
            return done();
        }

        /// <summary>What the device's `screen` command prints now.</summary>
        protected static string Screen()
        {
            var w = new StringWriter();
            var old = DeviceConsole.Output;
            DeviceConsole.Output = w;
            // Output is restored even if the command throws, so later commands still print to the
            // console.
            try { DeviceConsole.Execute("screen"); } finally { DeviceConsole.Output = old; }
            return w.ToString();
        }

        /// <summary>A typed command, then a frame.</summary>
        protected static void Do(string command) { DeviceConsole.Execute(command); Engine.Frame(1f / 60f); }

        /// <summary>Frames (in real time: the server answers over sockets) until the condition holds.</summary>
        protected static void Until(Func<bool> done, string what)
        {
            // A wall-clock cap rather than a frame count. The sleep gives the server's socket
            // threads time to answer. A failure prints the screen.
            var end = DateTime.UtcNow.AddSeconds(10);
            bool ok;
            while (!(ok = done()) && DateTime.UtcNow < end) { Engine.Frame(1f / 60f); Thread.Sleep(2); }
            Assert.True(ok, what + "\n" + Screen());
        }

        /// <summary>Frames until the screen shows <paramref name="text"/>; the screen then.</summary>
        protected static string See(string text)
        {
            string s = null;
            // The lambda keeps the screen that matched, which is what gets returned, not a later
            // one.
            Until(() => (s = Screen()).Contains(text), "the screen never showed " + text);
            return s;
        }

        /// <summary>The client as the start builds it, a new account registered and named, on the main menu.</summary>
        protected static void Register(string email, string name)
        {
            Assert.True(Player.Build("menu"));
            See("[REGISTER]");
            Do("type Email = " + email);
            Do("type Password = secret1");
            See("Invalid login credentials");   // typing submits the field: a sign-in, which the new email fails
            Do("click REGISTER");
            See("CHOOSE A USERNAME");
            Do("type 3–16 = " + name);
            Do("click CONFIRM");
            See("[GOT IT]");
            Do("click GOT IT");
        }

        static readonly HttpClient Web = new HttpClient();
        WebApplication _app;
        protected string _url;
        protected State _st;

        /// <summary>Runs the server stand-in in this process on a loopback port (0 = a free one) and points the client at it; the test's end stops it.</summary>
        protected void StartServer(int port = 0)
        {
            // Port 0 lets the OS choose. Urls then gives the bound address, trimmed of "/" so that
            // appended paths don't double it.
            _app = ServerHost.Build(Array.Empty<string>(), "http://127.0.0.1:" + port);
            _app.StartAsync().GetAwaiter().GetResult();
            _url = _app.Urls.First().TrimEnd('/');
            _st = _app.Services.GetRequiredService<State>();
            // This is the URL the client reads, so it has to be set before Player.Build.
            PlayerPrefs.SetString("tornerex.serverUrl", _url);
        }

        /// <summary>Stops the stand-in; its state goes with it.</summary>
        protected void StopServer()
        {
            // Can run twice: once from a test, then again from Dispose.
            if (_app == null) return;
            _app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)_app).Dispose();
            _app = null;
        }

        /// <summary>Starts a call to the stand-in under <paramref name="token"/> (none: signed out).</summary>
        protected Task<HttpResponseMessage> Send(string token, HttpMethod method, string path, string body = null)
        {
            var req = new HttpRequestMessage(method, _url + path) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json") };
            if (token != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return Web.SendAsync(req);
        }

        /// <summary>A call to the stand-in under <paramref name="token"/> (none: signed out); the body of its answer.</summary>
        protected string Http(string token, HttpMethod method, string path, string body = null) => Send(token, method, path, body).Result.Content.ReadAsStringAsync().Result;

        /// <summary>An account made as another player would make it (sign-up, then a name unless none); its token.</summary>
        protected string SignUp(string email, string name, string password = "secret1")
        {
            var token = JsonUtility.FromJson<SupaAuthResp>(Http(null, HttpMethod.Post, "/auth/v1/signup", $"{{\"email\":\"{email}\",\"password\":\"{password}\"}}")).access_token;
            if (name != null) Http(token, HttpMethod.Post, "/username", $"{{\"username\":\"{name}\"}}");
            return token;
        }

        /// <summary>Ann on the client, Bob through an OnlineClient of his own: the sign-in session is process-wide,
        /// so Bob's calls run under his token, then Ann's again.</summary>
        protected string _annToken, _bobToken;
        protected OnlineClient _bob;

        /// <summary>Bob's OnlineClient (no socket of its own until asked) against the stand-in.</summary>
        protected void BobClient()
        {
            _bob = new GameObject("Bob").AddComponent<OnlineClient>();
            _bob.autoConnect = false;
            _bob.serverUrl = _url;
        }

        /// <summary>Opens Bob's social socket under his token.</summary>
        protected void BobSocial()
        {
            // Bob's token is set only for the call, then Ann's is back before any frame runs. So
            // Bob's code must read the session before its first yield.
            AuthSession.Set(_bobToken, null, "bob@x.com");
            _bob.EnsureSocialChannel();
            AuthSession.Set(_annToken, null, "ann@x.com");
            Until(() => _bob.SocialConnected, "Bob's socket never opened");
        }

        /// <summary>Runs one of Bob's OnlineClient calls under his token and waits for its answer.</summary>
        protected T Bob<T>(Func<Action<T>, IEnumerator> call)
        {
            T result = default; bool done = false;
            AuthSession.Set(_bobToken, null, "bob@x.com");
            // Then marks done once the whole coroutine has finished, not just when its callback
            // fires.
            _bob.StartCoroutine(Then(call(r => result = r), () => done = true));
            AuthSession.Set(_annToken, null, "ann@x.com");
            Until(() => done, "Bob's call never answered");
            return result;
        }

        protected static IEnumerator Then(IEnumerator e, Action after) { yield return e; after(); }

        public void Dispose()
        {
            // The path is read before the reset, and the server is stopped last.
            var prefs = Environment.GetEnvironmentVariable("TORNEREX_PREFS");
            Engine.Reset();
            if (File.Exists(prefs)) File.Delete(prefs);
            StopServer();
        }
    }
}
