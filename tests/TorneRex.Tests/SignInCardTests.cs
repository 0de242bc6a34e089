/*
 * Checks the menu scene's sign-in card through its rendered screen text: the fields and buttons it
 * shows, the status line's answers to empty fields and to an unreachable server, the remember-me
 * toggle, and forgot-password without an email.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorneRex.Tests
{
    public class SignInCardTests : EngineTest
    {
        // The line under the card's buttons: the sign-in status.
        static string Status() => Screen().Split('\n').Select(l => l.Trim()).SkipWhile(l => !l.Contains("Forgot password?")).Skip(1).FirstOrDefault() ?? "";

        /// <summary>The client as the start builds it, once the boot cover has faded.</summary>
        static void Open()
        {
            Assert.True(Player.Build("menu"));
            // The card counts as ready once LOG IN shows and the loading text is gone.
            Assert.True(RunUntil(() => { var s = Screen(); return s.Contains("LOG IN") && !s.Contains("loading"); }), "boot cover never faded");
        }

        [Fact]
        public void Card_ShowsFieldsAndButtons()
        {
            Open();
            var s = Screen();
            // "<" marks an input field and brackets mark a button; the PRACTICE entry is left open
            // because its label carries more text.
            foreach (var item in new[] { "<Email", "<Password", "Remember me]", "[LOG IN]", "[REGISTER]", "[PRACTICE", "[Forgot password?]" })
                Assert.Contains(item, s);
        }

        [Fact]
        public void LogIn_EmptyFields_AsksForThem()
        {
            Open();
            Do("click LOG IN");
            Assert.Equal("enter email + password", Status());
        }

        [Fact]
        public void LogIn_NoServer_ShowsFailure_StaysUsable()
        {
            // A port freed right after binding, so the client's requests find no server.
            int port;
            { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            PlayerPrefs.SetString("tornerex.serverUrl", $"http://127.0.0.1:{port}");
            Open();
            Do("type Password = secret1");
            Do("type Email = someone@example.com");
            Do("click LOG IN");
            // A status ending in "…" means a request is still running; once it ends, some failure
            // text must be left in its place.
            Until(() => !Status().EndsWith("…"), "still signing in");
            Assert.NotEqual("", Status());
            Do("click Forgot password?"); // the card still answers
            Until(() => !Status().EndsWith("…"), "still sending");
            // With no server, the reset request must not report success.
            Assert.DoesNotContain("reset email sent", Status());
            Assert.Contains("[LOG IN]", Screen());
        }

        [Fact]
        public void RememberMe_ClickChangesLabel()
        {
            Open();
            // Re-reads the screen on each call so both toggles are seen.
            string Label() => Screen().Split('\n').First(l => l.Contains("Remember me")).Trim();
            var before = Label();
            Do("click Remember me");
            Assert.NotEqual(before, Label());
            Do("click Remember me");
            // A second click restores the first label, so the option toggles.
            Assert.Equal(before, Label());
        }

        [Fact]
        public void Forgot_WithoutEmail_AsksForIt()
        {
            Open();
            Do("click Forgot password?");
            // Forgot password with an empty email field asks for one.
            Assert.Contains("email", Status());
        }
    }
}
