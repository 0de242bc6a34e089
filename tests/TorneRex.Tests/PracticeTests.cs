/*
 * Drives the client's practice mode end to end through the scripted Do/Screen console.
 * OpenPractice points the server URL at a loopback port that was freed again, builds the menu
 * scene and clicks PRACTICE until an object named OnlinePile exists. Throw aims, holds the press
 * for 30 frames, releases and reads the count from the practice log line for throw n. Each test
 * starts from OpenPractice, or in the signed-in case from a started server and a registered
 * account. The tests then check pile size, recording playback, tilt and curl input, leaving, and
 * the deck-based reduce rule.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TorneRex.Gameplay;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>Practice, signed out with no server: PRACTICE on the sign-in card, then throws against the local pile.</summary>
    public class PracticeTests : EngineTest
    {
        /// <summary>
        /// Looked up afresh on every read, so once practice is left it comes back null.
        /// </summary>
        static OnlineMatchView View => Object.FindAnyObjectByType<OnlineMatchView>();
        /// <summary>
        /// Found by name on each read, so a newly dealt pile is a different object from one saved
        /// earlier; the tests use this to tell a fresh deal from the old pile.
        /// </summary>
        static GameObject Pile => GameObject.Find("OnlinePile");
        /// <summary>
        /// Counts Pog components anywhere under the pile, so it needs a pile to exist.
        /// </summary>
        static int PileSize => Pile.GetComponentsInChildren<Pog>().Length;

        /// <summary>The client as the start builds it (no server answers), in practice with its pile dealt.</summary>
        static void OpenPractice()
        {
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once, so nothing is expected to answer there.
            int port;
            { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            // Set before the build so the menu's client starts with this server URL, which has
            // nothing behind it.
            PlayerPrefs.SetString("tornerex.serverUrl", $"http://127.0.0.1:{port}");
            Assert.True(Player.Build("menu"));
            Assert.True(RunUntil(() => Screen().Contains("[PRACTICE")), "no PRACTICE on the card");
            Do("click PRACTICE");
            // The short sleep lets real time pass between polled frames for work outside the frame
            // loop; the larger limit gives the deal time to appear.
            Assert.True(RunUntil(() => { Thread.Sleep(2); return Pile != null; }, 3000), "no pile dealt");
        }

        /// <summary>Aims at the pile, charges and releases; returns the count the practice log got.</summary>
        static int Throw(int n)
        {
            Do("mouse 960 540");
            Do("press");
            // Thirty frames of 1/60 s is half a second of charge before release.
            for (int i = 0; i < 30; i++) Engine.Frame(1f / 60f);
            Do("release");
            // The practice log writes one line per throw beginning "#n:"; lines are trimmed so
            // indented ones match, and the first match is used.
            var line = Screen().Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith($"#{n}:"));
            Assert.NotNull(line);
            // The count is the second whitespace-separated token, e.g. "#1: 7 …" gives 7.
            return int.Parse(line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)[1]);
        }

        [Fact]
        public void Throw_PlaysRecording_LogsResult_DealsFreshPile()
        {
            OpenPractice();
            Assert.Contains("PRACTICE — no rewards (free play)", Screen());
            Assert.Equal(12, PileSize);                          // the slider's 12, not the config's count
            int won = Throw(1);
            Assert.InRange(won, 0, 12);
            // The count arrives while the recording is still being replayed on the pile.
            Assert.True(View.IsPlaying);
            var pile = Pile;
            // The last pog under the pile is taken as the one to watch; its position before and
            // after playback is compared.
            var top = pile.GetComponentsInChildren<Pog>().Last().transform;
            var before = top.position;
            Assert.True(RunUntil(() => !View.IsPlaying), "recording never finished");
            Assert.NotEqual(before, top.position);               // the pile's own pogs were moved by the recording
            // Compared against the saved reference because the next deal replaces the pile object
            // instead of refilling it.
            Assert.True(RunUntil(() => Pile != null && Pile != pile), "no fresh pile");
            Assert.Equal(12, PileSize);
        }

        [Fact]
        public void StackSlider_SetsNextPile_AlsoOnReturn()
        {
            OpenPractice();
            Do("set STACK SIZE = 5");
            // One frame lets the slider change redeal the open pile.
            Engine.Frame(1f / 60f);
            Assert.Equal(5, PileSize);
            // Leaving and re-entering practice checks that the slider value is kept for the first
            // deal.
            Do("click MENU");
            Do("click PRACTICE");
            Assert.True(RunUntil(() => { Thread.Sleep(2); return Pile != null; }, 3000));
            Assert.Equal(5, PileSize);                           // the first pile follows the slider too
        }

        [Fact]
        public void TiltAndSpinKeys_ChangeThrow_ShownInHud()
        {
            OpenPractice();
            // Holding these keys for 20 frames moves tilt and curl off zero, as the screen checks
            // below confirm.
            Do("key e down"); Do("key . down");
            for (int i = 0; i < 20; i++) Engine.Frame(1f / 60f);
            Do("key e up"); Do("key . up");
            var s = Screen();
            Assert.DoesNotContain("SLAMMER TILT  0°", s);
            Assert.DoesNotContain("curl 0.0", s);
            var t = View.GetComponent<ThrowController>();
            // Read before the throw so the throw's recorded values are compared with the input as
            // it stood at release.
            float tilt = t.TiltDeg, curl = View.CurlInput;
            Throw(1);
            Assert.Equal(tilt, t.LastThrow.slammerTiltDeg);
            Assert.Equal(curl, t.LastThrow.curlInput);
            Assert.True(tilt > 0f && curl > 0f);
        }

        [Theory]
        [InlineData("click MENU")]
        [InlineData("key esc")]
        public void Leave_BackToCard(string command)
        {
            OpenPractice();
            Do(command);
            Engine.Frame(1f / 60f);
            // Both lookups are fresh, so null here means the practice view and pile were removed.
            Assert.Null(View);
            Assert.Null(Pile);
            Assert.Contains("[PRACTICE (offline)]", Screen());
        }

        /// <summary>Signed in: a saved deck of Flame Kid + Pixel Ghost, PLAY → PRACTICE deals the deck (cycled to the
        /// slider's 12); reduce on, the next pile leaves out this throw's winners (a full deal when none is left); off: full.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SignedIn_PlayPractice_DeckPile_Reduce(bool reduce)
        {
            StartServer();
            Register("p@example.com", "Tester");
            // Entries without "click " are text that See waits for, so each click waits until the
            // screen shows the previous step's result.
            foreach (var c in new[] { "click DECK", "Pogs 0/10", "click Flame Kid  ·  2/2", "click Pixel Ghost  ·  1/1", "click SAVE",
                "saved ✓", "click BACK", "click PLAY", "click PRACTICE" })
                if (c.StartsWith("click ")) Do(c); else See(c);
            Assert.True(RunUntil(() => { Thread.Sleep(2); return Pile != null; }, 3000), "no pile dealt");
            Assert.Contains("practicing with your deck (2 pogs)", Screen());
            if (reduce) Do("click REDUCE");
            Assert.Contains(reduce ? "REDUCE: ON" : "REDUCE: OFF", Screen());
            Engine.Frame(1f / 60f);
            var names = Pile.GetComponentsInChildren<Pog>().Select(p => p.Definition.displayName).ToArray();
            // A two-pog deck cycled to 12 slots: even slots hold the first pog, odd slots the
            // second.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => i % 2 == 0 ? "Flame Kid" : "Pixel Ghost"), names);
            int won = Throw(1);
            var pile = Pile;
            Assert.True(RunUntil(() => !View.IsPlaying && Pile != pile), "no next pile");
            // With reduce on, the won pogs are left out of the next pile, e.g. 4 won gives 8; 12
            // won leaves none, so a full 12 is dealt, as with reduce off.
            Assert.Equal(reduce && won < 12 ? 12 - won : 12, PileSize);
            Assert.All(Pile.GetComponentsInChildren<Pog>(), p => Assert.Contains(p.Definition.displayName, names));
        }
    }
}
