using System;
using System.Net.Http;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>The account jobs, through the client as the start builds it, against the server stand-in.</summary>
    public class AccountTests : EngineTest
    {
        /// <summary>
        /// Static: the screen as it looked on the first frame after the latest `Restart`, taken
        /// before the boot cover fades, so a message shown only during boot (such as resuming a
        /// session) can still be checked.
        /// </summary>
        static string _firstView;

        public AccountTests()
        {
            StartServer();
            Restart();
        }

        /// <summary>A fresh start of the client on the same PlayerPrefs (the process statics a real restart loses, gone).</summary>
        static void Restart()
        {
            // Drops the engine's objects and the session statics but keeps the PlayerPrefs file,
            // so whatever the client saved there survives, as it would on disk.
            NewProcess();
            Assert.True(Player.Build("menu"));
            // Exactly one frame is run before capturing, so `_firstView` holds the boot cover's
            // text.
            Engine.Frame(1f / 60f);
            _firstView = Screen();
            // `RunUntil` gives the cover up to 600 frames (ten seconds at 60 fps) to go away.
            Assert.True(RunUntil(() => !Screen().Contains("loading…")), "boot cover never faded");
        }

        /// <summary>An account made as another player would have made it (sign-up, then a name).</summary>
        void Account(string email, string name)
            => Assert.Contains(name + "#", Http(SignUp(email, null, "hunter22"), HttpMethod.Post, "/username", $"{{\"username\":\"{name}\"}}"));

        /// <summary>
        /// Works only on the sign-in card; a failed sign-in leaves both fields filled, which the
        /// REGISTER click in the first test relies on.
        /// </summary>
        static void LogIn(string email, string password)
        {
            See("[LOG IN]");
            Do("type password = " + password);   // typed first: its submit finds no email and sends nothing
            Do("type you@example = " + email);
            Do("click LOG IN");
        }

        /// <summary>
        /// Opens settings with a raw press and release at a point 64 and 62 pixels in from the
        /// screen's width and height, then waits for SETTINGS.
        /// </summary>
        static void Gear()
        {
            Do("click GOT IT");   // the first run's how-to, when it shows
            Do($"mouse {UnityEngine.Screen.width - 64} {UnityEngine.Screen.height - 62}");
            Do("press");
            Do("release");
            See("SETTINGS");
        }

        /// <summary>
        /// Taken_1 is registered first and gets #1, so the player's own account is #2 and the final
        /// handle is Slam_King#2.
        /// </summary>
        [Fact]
        public void Register_PickName_BadAndTakenRefused_MainShowsName()
        {
            Account("other@p.io", "Taken_1");
            LogIn("new@p.io", "hunter22");
            Do("click REGISTER");
            See("pick a name to start playing");
            // "ab" has two characters, below the three the field asks for.
            Do("type 3–16 = ab");
            See("3–16 letters, digits, _");
            // The lower-case "taken_1" is refused against Taken_1, so the name check must ignore
            // case.
            Do("type 3–16 = taken_1");
            See("that name is taken — try another");
            Do("type 3–16 = Slam_King");
            Assert.Contains("Slam_King#2", See("[PLAY"));
        }

        /// <summary>
        /// Fan's is the only account in each run, so a good password shows Pog_Fan#1; a bad one
        /// shows the service's error text on the card.
        /// </summary>
        [Theory]
        [InlineData("hunter22", "Pog_Fan#1")]
        [InlineData("wrongpass", "Invalid login credentials")]
        public void LogIn_ShowsMainOrTheServiceError(string password, string shown)
        {
            Account("fan@p.io", "Pog_Fan");
            LogIn("fan@p.io", password);
            See(shown);
        }

        /// <summary>
        /// Remember me starts checked, so only the false case clicks it off before signing in.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RememberMe_RestartResumesOrShowsCard(bool remember)
        {
            Account("fan@p.io", "Pog_Fan");
            See("[LOG IN]");
            if (!remember) Do("click Remember me");
            LogIn("fan@p.io", "hunter22");
            See("Pog_Fan#1");
            Restart();
            // Joins both screens so that "resuming" must be missing from the boot view and from
            // the sign-in card alike.
            if (!remember) { Assert.DoesNotContain("resuming", _firstView + See("[LOG IN]")); return; }
            Assert.Contains("resuming session…", _firstView);
            See("Pog_Fan#1");
        }

        /// <summary>
        /// The email is typed before the click because the reset request uses whatever the Email
        /// field holds.
        /// </summary>
        [Fact]
        public void ForgotPassword_SendsResetEmail()
        {
            Account("fan@p.io", "Pog_Fan");
            See("[LOG IN]");
            Do("type you@example = fan@p.io");
            Do("click Forgot password?");
            See("reset email sent");
        }

        [Fact]
        public void Settings_Rename_Sliders_Fullscreen_Invisible_KeptAfterRestart_LogOut_Quit()
        {
            Account("fan@p.io", "Pog_Fan");
            LogIn("fan@p.io", "hunter22");
            See("Pog_Fan#1");
            Gear();
            Do("type Username = Slam_King");
            Do("click CHANGE USERNAME");
            See("you are now Slam_King#1");
            Do("set Volume = 0.35");
            Do("set Charge = 2.2");
            var local = _url.Replace("127.0.0.1", "localhost");
            Do("type Server address = " + local);
            // The starting fullscreen state is whatever the engine begins with, so the test reads
            // it, flips it and expects the opposite.
            var full = Screen().Contains("FULLSCREEN: ON");
            Do("click FULLSCREEN");
            Assert.Contains(full ? "FULLSCREEN: OFF" : "FULLSCREEN: ON", Screen());
            Do("click Invisible");
            See("[x]  Invisible");
            // Polls the server's own view of the account, with the session's token, until it
            // reports invisible.
            Until(() => Http(AuthSession.AccessToken, HttpMethod.Get, "/me").Contains("\"invisible\":true"), "the server never took it");
            Do("click BACK");
            Assert.Contains("Slam_King#1", See("[PLAY"));

            Restart();
            See("Slam_King#1");
            Gear();
            var s = See("[x]  Invisible");   // as the server keeps it
            // Each setting must come back after the restart: volume, charge, address and name from
            // the client, the fullscreen choice as flipped, and Invisible from the server.
            foreach (var kept in new[] { "Volume = 0.35", "= 2.2", "Server address>: " + local, "new username>: Slam_King", full ? "FULLSCREEN: OFF" : "FULLSCREEN: ON" }) Assert.Contains(kept, s);
            // QUIT only raises the engine's quit request, and the settings screen stays, so LOG
            // OUT can still be clicked.
            Do("click QUIT");
            Assert.True(Engine.QuitRequested);
            Do("click LOG OUT");
            See("[LOG IN]");
        }

        [Fact]
        public void ServerRestarted_NextCall401_BringsCardWithExpiredMessage()
        {
            Account("fan@p.io", "Pog_Fan");
            LogIn("fan@p.io", "hunter22");
            See("Pog_Fan#1");
            Gear();
            StopServer();
            StartServer(new Uri(_url).Port);   // same address, its tokens gone
            Do("click Invisible");
            Assert.Contains("[LOG IN]", See("your session expired — please sign in again"));
        }
    }
}
