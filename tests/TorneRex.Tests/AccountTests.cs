using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using TorneRex.Server;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>The account jobs, through the client as the start builds it, against the server stand-in.</summary>
    public class AccountTests : EngineTest, IDisposable
    {
        string _url;
        Action _stop;
        static string _firstView;

        public AccountTests()
        {
            (_url, _stop) = ServerHost.Start();
            PlayerPrefs.SetString("tornerex.serverUrl", _url);
            Restart();
        }

        void IDisposable.Dispose() { Dispose(); _stop(); }

        /// <summary>A fresh start of the client on the same PlayerPrefs (the process statics a real restart loses, gone).</summary>
        static void Restart()
        {
            NewProcess();
            Assert.True(Player.Build("menu"));
            Engine.Frame(1f / 60f);
            _firstView = View();
            Assert.True(RunUntil(() => !View().Contains("loading…")), "boot cover never faded");
        }

        static string View()
        {
            var w = new StringWriter();
            DeviceConsole.Output = w;
            DeviceConsole.Execute("screen");
            return w.ToString();
        }

        static void Do(string command) { DeviceConsole.Execute(command); Engine.Frame(1f / 60f); }

        /// <summary>Runs frames (real time passes for the network) until the screen shows <paramref name="text"/>.</summary>
        static string Await(string text)
        {
            string s = null;
            Until(() => (s = View()).Contains(text));
            Assert.Contains(text, s);
            return s;
        }

        static bool Until(Func<bool> done)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < end) { Engine.Frame(1f / 60f); Thread.Sleep(2); }
            return done();
        }

        /// <summary>An account made as another player would have made it (sign-up, then a name).</summary>
        void Account(string email, string name)
        {
            using var http = new HttpClient();
            StringContent Body(string json) => new StringContent(json, Encoding.UTF8, "application/json");
            var r = http.PostAsync(_url + "/auth/v1/signup", Body($"{{\"email\":\"{email}\",\"password\":\"hunter22\"}}")).Result;
            var token = JsonUtility.FromJson<SupaAuthResp>(r.Content.ReadAsStringAsync().Result).access_token;
            var req = new HttpRequestMessage(HttpMethod.Post, _url + "/username") { Content = Body($"{{\"username\":\"{name}\"}}") };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            Assert.Contains(name + "#", http.SendAsync(req).Result.Content.ReadAsStringAsync().Result);
        }

        static void LogIn(string email, string password)
        {
            Await("[LOG IN]");
            Do("type you@example = " + email);
            Do("type password = " + password);
            Do("click LOG IN");
        }

        static void Gear()
        {
            Do("click GOT IT");   // the first run's how-to, when it shows
            Do($"mouse {UnityEngine.Screen.width - 64} {UnityEngine.Screen.height - 62}");
            Do("press");
            Do("release");
            Await("SETTINGS");
        }

        [Fact]
        public void Register_PickName_BadAndTakenRefused_MainShowsName()
        {
            Account("other@p.io", "Taken_1");
            LogIn("new@p.io", "hunter22");
            Do("click REGISTER");
            Await("pick a name to start playing");
            Do("type 3–16 = ab");
            Await("3–16 letters, digits, _");
            Do("type 3–16 = taken_1");
            Await("that name is taken — try another");
            Do("type 3–16 = Slam_King");
            Assert.Contains("Slam_King#2", Await("[PLAY"));
        }

        [Theory]
        [InlineData("hunter22", "Pog_Fan#1")]
        [InlineData("wrongpass", "Invalid login credentials")]
        public void LogIn_ShowsMainOrTheServiceError(string password, string shown)
        {
            Account("fan@p.io", "Pog_Fan");
            LogIn("fan@p.io", password);
            Await(shown);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RememberMe_RestartResumesOrShowsCard(bool remember)
        {
            Account("fan@p.io", "Pog_Fan");
            Await("[LOG IN]");
            if (!remember) Do("click Remember me");
            LogIn("fan@p.io", "hunter22");
            Await("Pog_Fan#1");
            Restart();
            if (!remember) { Assert.DoesNotContain("resuming", _firstView + Await("[LOG IN]")); return; }
            Assert.Contains("resuming session…", _firstView);
            Await("Pog_Fan#1");
        }

        [Fact]
        public void ForgotPassword_SendsResetEmail()
        {
            Account("fan@p.io", "Pog_Fan");
            Await("[LOG IN]");
            Do("type you@example = fan@p.io");
            Do("click Forgot password?");
            Await("reset email sent");
        }

        [Fact]
        public void Settings_Rename_Sliders_Fullscreen_Invisible_KeptAfterRestart_LogOut_Quit()
        {
            Account("fan@p.io", "Pog_Fan");
            LogIn("fan@p.io", "hunter22");
            Await("Pog_Fan#1");
            Gear();
            Do("type Username = Slam_King");
            Do("click CHANGE USERNAME");
            Await("you are now Slam_King#1");
            Do("set Volume = 0.35");
            Do("set Charge = 2.2");
            var local = _url.Replace("127.0.0.1", "localhost");
            Do("type Server address = " + local);
            var full = View().Contains("FULLSCREEN: ON");
            Do("click FULLSCREEN");
            Assert.Contains(full ? "FULLSCREEN: OFF" : "FULLSCREEN: ON", View());
            Do("click Invisible");
            Await("[x]  Invisible");
            using (var http = new HttpClient())
                Assert.True(Until(() => http.Send(new HttpRequestMessage(HttpMethod.Get, _url + "/me") { Headers = { { "Authorization", "Bearer " + AuthSession.AccessToken } } })
                    .Content.ReadAsStringAsync().Result.Contains("\"invisible\":true")), "the server never took it");
            Do("click BACK");
            Assert.Contains("Slam_King#1", Await("[PLAY"));

            Restart();
            Await("Slam_King#1");
            Gear();
            var s = Await("[x]  Invisible");   // as the server keeps it
            foreach (var kept in new[] { "Volume = 0.35", "= 2.2", "Server address>: " + local, "new username>: Slam_King" }) Assert.Contains(kept, s);
            Do("click QUIT");
            Assert.True(Engine.QuitRequested);
            Do("click LOG OUT");
            Await("[LOG IN]");
        }

        [Fact]
        public void ServerRestarted_NextCall401_BringsCardWithExpiredMessage()
        {
            Account("fan@p.io", "Pog_Fan");
            LogIn("fan@p.io", "hunter22");
            Await("Pog_Fan#1");
            Gear();
            _stop();
            (_url, _stop) = ServerHost.Start(new Uri(_url).Port);   // same address, its tokens gone
            Do("click Invisible");
            Assert.Contains("[LOG IN]", Await("your session expired — please sign in again"));
        }
    }
}
