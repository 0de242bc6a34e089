using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using TorneRex.Server;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>Daily quests, the rewards path, news and the main menu's bottom bar, run as a new player through MenuUI
    /// against the stand-in (its seed: four quests, a tier per level — 1: 50 coins, 2: Street Pack —, three news posts;
    /// levels need 100, 150, 200, 250… XP). XP and quest events a match would bring are given through the store.</summary>
    public class QuestTests : EngineTest, IDisposable
    {
        readonly WebApplication _app;
        readonly State _st;
        string _email;

        public QuestTests()
        {
            _app = ServerHost.Build(Array.Empty<string>(), "http://127.0.0.1:0");
            _app.StartAsync().GetAwaiter().GetResult();
            _st = _app.Services.GetRequiredService<State>();
            PlayerPrefs.SetString("tornerex.serverUrl", _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/'));
        }

        void IDisposable.Dispose() { Dispose(); _app.StopAsync().GetAwaiter().GetResult(); ((IDisposable)_app).Dispose(); }

        static string Screen()
        {
            var w = new StringWriter();
            var old = DeviceConsole.Output;
            DeviceConsole.Output = w;
            try { DeviceConsole.Execute("screen"); } finally { DeviceConsole.Output = old; }
            return w.ToString();
        }

        static void Do(string command) { DeviceConsole.Execute(command); Engine.Frame(1f / 60f); }

        static string Until(string text)
        {
            Assert.True(RunUntil(() => { Thread.Sleep(2); return Screen().Contains(text); }, 3000), "never showed: " + text + "\n" + Screen());
            return Screen();
        }

        string Id => _st.FindByEmail(_email).Id;

        /// <summary>The client as the start builds it, a new account registered and named, on the main menu.</summary>
        void NewPlayer()
        {
            _email = "q" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            Assert.True(Player.Build("menu"));
            Until("[REGISTER]");
            Do("type Email = " + _email);
            Do("type Password = secret1");
            Do("click REGISTER");
            Until("pick a name");
            Do("type 3–16 = Quester");
            Do("click CONFIRM");
            Until("[GOT IT]");
            Do("click GOT IT");
            Until("[DAILY QUESTS 0/4 DONE]");
        }

        /// <summary>Runs one of the client's own calls (on the menu's OnlineClient) to its end.</summary>
        static void Call(IEnumerator call)
        {
            var client = UnityEngine.Object.FindObjectsByType<OnlineClient>(FindObjectsSortMode.None).First();
            bool done = false;
            client.StartCoroutine(Wrap());
            Assert.True(RunUntil(() => { Thread.Sleep(2); return done; }, 3000));
            IEnumerator Wrap() { yield return call; done = true; }
        }

        [Fact]
        public void BottomBar_ShowsPodsLevelAndGate()
        {
            NewPlayer();
            var s = Screen();
            foreach (var item in new[] { "[NEWS NEW POSTS!]", "[RANKED SEASON COMING SOON]", "[FRIENDS 0 ONLINE]", "[LV 1]", "[TRADE Level 5 required] (disabled)" })
                Assert.Contains(item, s);
            Do("click RANKED");
            Until("Ranked season — coming soon");
            Do("click FRIENDS 0");
            Until("Add a friend by their Name#tag");
            _st.Quests.Advance(Id, "slammer", 5);
            Do("click DAILY QUESTS");
            Until("Throw 5 slams   (5/5)");
            Do("click BACK");
            Until("[DAILY QUESTS 1 TO CLAIM!]");
        }

        [Fact]
        public void Quests_ClaimAndClaimAll_GrantXpAndCoins_RefuseClaimedAndUnfinished()
        {
            NewPlayer();
            _st.Quests.Advance(Id, "flip", 10);
            _st.Quests.Advance(Id, "slammer", 5);
            Do("click DAILY QUESTS");
            Until("2/4 completed");
            Do("click CLAIM ALL (2)");
            var s = Until("Level up! You're now level 2.");   // 75 + 50 XP
            Assert.Contains("Earn 100 XP   (100/100)", s);       // the level bucket followed the XP
            var earn = _st.Quests.Of(_st.FindByEmail(_email)).First(q => q.defId == "earn_xp");
            var client = UnityEngine.Object.FindObjectsByType<OnlineClient>(FindObjectsSortMode.None).First();
            QuestClaimResp other = null;
            Call(client.ClaimQuest(earn.id, r => other = r));   // claimed meanwhile on another device
            Assert.True(other.claimed);
            Do("click CLAIM");
            Until("already claimed");
            QuestClaimResp unfinished = null;
            Call(client.ClaimQuest(_st.Quests.Of(_st.FindByEmail(_email)).First(q => q.defId == "play_matches").id, r => unfinished = r));
            Assert.Equal(("not_completed", "not done yet (0/2)"), (unfinished.error, unfinished.message));
            Do("click BACK");
            Assert.Contains("565", Until("[LV 2]"));            // 500 + 40 + 25 coins
        }

        [Fact]
        public void RewardsPath_ClaimCoinsAndPack_ScrollsAndRefusesAgain()
        {
            NewPlayer();
            Do("click LV 1");
            Until("0/100 XP to level 2");
            Do("click CLAIM");
            Until("CLAIMED");
            var scroll = GameObject.Find("Tier1").GetComponentInParent<ScrollRect>();
            Do("click >");
            Assert.True(scroll.horizontalNormalizedPosition > 0.3f);
            Do("click <");
            Assert.True(scroll.horizontalNormalizedPosition < 0.01f);

            _st.Progression.AddXp(Id, 100);
            Do("click BACK");
            Assert.Contains("550", Until("[LV 2]"));
            Do("click LV 2");
            Until("LEVEL 2");
            Do("click CLAIM");
            Until("NICE!");
            Assert.Equal(12 + 3, _st.FindByEmail(_email).Pogs.Values.Sum());
            TierClaimResp again = null;
            Call(UnityEngine.Object.FindObjectsByType<OnlineClient>(FindObjectsSortMode.None).First().ClaimTier(2, r => again = r));
            Assert.Equal(("already_claimed", false), (again.error, again.claimed));
        }

        [Fact]
        public void News_NewestFirst_OpeningClearsBadge_EvenAfterRestart()
        {
            NewPlayer();
            Do("click NEWS");
            var s = Until("Welcome to TorneRex");
            Assert.True(s.IndexOf("v0.0.3") < s.IndexOf("v0.0.2") && s.IndexOf("v0.0.2") < s.IndexOf("Welcome"));
            Do("click BACK");
            Until("[NEWS TAP TO VIEW]");

            NewProcess();
            Assert.True(Player.Build("menu"));
            Until("[DAILY QUESTS");
            Until("[NEWS TAP TO VIEW]");
        }

        [Theory]
        [InlineData("", "3")]
        [InlineData("2025-02-14T12:00:00Z", "1")]
        [InlineData("2025-03-21T12:00:00Z", null)]
        public void UnreadNews_CountsPostsNewerThanLastVisit(string seen, string badge)
        {
            PlayerPrefs.SetString("tornerex_news_seen", seen);
            NewPlayer();
            var lines = Until(badge == null ? "[NEWS TAP TO VIEW]" : "[NEWS NEW POSTS!]").Split('\n').Select(l => l.Trim()).ToList();
            var after = lines[lines.FindIndex(l => l.StartsWith("[NEWS")) + 1];
            if (badge != null) Assert.Equal(badge, after);
            else Assert.StartsWith("[DAILY QUESTS", after);
        }

        [Theory]
        [InlineData(699, "[TRADE Level 5 required] (disabled)")]
        [InlineData(700, "[TRADE Marketplace & swaps]")]
        public void Trade_OpensAtLevelFive(long xp, string trade)
        {
            NewPlayer();
            _st.Progression.AddXp(Id, xp);
            Do("click DAILY QUESTS");     // any way back to the main menu refreshes the level
            Until("DAILY QUESTS");
            Do("click BACK");
            Assert.Contains(trade, Until("[LV " + (xp >= 700 ? 5 : 4) + "]"));
        }
    }
}
