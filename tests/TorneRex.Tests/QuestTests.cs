/*
 * Runs a newly registered player through the main menu's daily quests, rewards path, news and
 * bottom bar against a server started for each test. The test changes progress directly in the
 * server's store (_st), advancing quests or adding XP, and then moves between menu screens so the
 * client fetches and shows the new state. Call runs one of the client's own coroutines from test
 * code and blocks until it finishes. Tests use it to make a request outside the menu's buttons, as
 * a second device would. Coin, pog and XP expectations follow the seeded quests and reward tiers.
 */
using System;
using System.Collections;
using System.Linq;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>Daily quests, the rewards path, news and the main menu's bottom bar, run as a new player through MenuUI
    /// against the stand-in (its seed: four quests, a tier per level — 1: 50 coins, 2: Street Pack —, three news posts;
    /// levels need 100, 150, 200, 250… XP). XP and quest events a match would bring are given through the store.</summary>
    public class QuestTests : EngineTest
    {
        /// <summary>
        /// Set by NewPlayer; Id reads through it, so NewPlayer must run before Id is used.
        /// </summary>
        string _email;

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own server.
        /// </summary>
        public QuestTests() => StartServer();

        /// <summary>
        /// Resolved from the store on each read, so it always names the account NewPlayer
        /// registered.
        /// </summary>
        string Id => _st.FindByEmail(_email).Id;

        /// <summary>The client as the start builds it, a new account registered and named, on the main menu.</summary>
        void NewPlayer()
        {
            // Eight random hex characters give each test its own fresh account.
            _email = "q" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            Register(_email, "Quester");
            // Seeing the quest pod with none of the four done confirms registration finished and
            // the main menu is showing.
            See("[DAILY QUESTS 0/4 DONE]");
        }

        /// <summary>Runs one of the client's own calls (on the menu's OnlineClient) to its end.</summary>
        static void Call(IEnumerator call)
        {
            // Uses the first OnlineClient found, the one the menu built.
            var client = UnityEngine.Object.FindObjectsByType<OnlineClient>(FindObjectsSortMode.None).First();
            bool done = false;
            // The wrapper yields to the given call and sets done only after it completes, so Until
            // can wait on it.
            client.StartCoroutine(Wrap());
            Until(() => done, "the call never answered");
            IEnumerator Wrap() { yield return call; done = true; }
        }

        [Fact]
        public void BottomBar_ShowsPodsLevelAndGate()
        {
            NewPlayer();
            foreach (var item in new[] { "[NEWS NEW POSTS!]", "[RANKED SEASON COMING SOON]", "[FRIENDS 0 ONLINE]", "[LV 1]", "[TRADE Level 5 required] (disabled)" })
                See(item);   // the pods fill in as their fetches answer
            Do("click RANKED");
            See("Ranked season — coming soon");
            Do("click FRIENDS 0");
            See("Add a friend by their Name#tag");
            // Completes the slam quest in the store; opening the quests screen afterwards makes
            // the client fetch it.
            _st.Quests.Advance(Id, "slammer", 5);
            Do("click DAILY QUESTS");
            See("Throw 5 slams   (5/5)");
            Do("click BACK");
            // The pod now shows a claimable quest instead of a done count.
            See("[DAILY QUESTS 1 TO CLAIM!]");
        }

        [Fact]
        public void Quests_ClaimAndClaimAll_GrantXpAndCoins_RefuseClaimedAndUnfinished()
        {
            NewPlayer();
            _st.Quests.Advance(Id, "flip", 10);
            _st.Quests.Advance(Id, "slammer", 5);
            Do("click DAILY QUESTS");
            See("2/4 completed");
            Do("click CLAIM ALL (2)");
            // 125 XP is past the 100 that level 2 needs.
            var s = See("Level up! You're now level 2.");   // 75 + 50 XP
            Assert.Contains("Earn 100 XP   (100/100)", s);       // the level bucket followed the XP
            // Read from the store to get the quest id a direct claim needs.
            var earn = _st.Quests.Of(_st.FindByEmail(_email)).First(q => q.defId == "earn_xp");
            var client = UnityEngine.Object.FindObjectsByType<OnlineClient>(FindObjectsSortMode.None).First();
            QuestClaimResp other = null;
            Call(client.ClaimQuest(earn.id, r => other = r));   // claimed meanwhile on another device
            Assert.True(other.claimed);
            // The on-screen CLAIM still offers the quest, and the server refuses it as already
            // claimed.
            Do("click CLAIM");
            See("already claimed");
            QuestClaimResp unfinished = null;
            // play_matches needs 2 matches and has 0, so the server refuses it.
            Call(client.ClaimQuest(_st.Quests.Of(_st.FindByEmail(_email)).First(q => q.defId == "play_matches").id, r => unfinished = r));
            Assert.Equal(("not_completed", "not done yet (0/2)"), (unfinished.error, unfinished.message));
            Do("click BACK");
            Assert.Contains("565", See("[LV 2]"));            // 500 + 40 + 25 coins
        }

        [Fact]
        public void RewardsPath_ClaimCoinsAndPack_ScrollsAndRefusesAgain()
        {
            NewPlayer();
            Do("click LV 1");
            See("0/100 XP to level 2");
            // Tier 1 needs no XP, so it can be claimed at level 1.
            Do("click CLAIM");
            See("CLAIMED");
            // Tier1 sits inside the path's ScrollRect, whose horizontal position shows whether the
            // arrows scrolled.
            var scroll = GameObject.Find("Tier1").GetComponentInParent<ScrollRect>();
            Do("click >");
            Assert.True(scroll.horizontalNormalizedPosition > 0.3f);
            Do("click <");
            Assert.True(scroll.horizontalNormalizedPosition < 0.01f);

            // Exactly the 100 XP level 2 needs.
            _st.Progression.AddXp(Id, 100);
            Do("click BACK");
            // 500 starting coins plus tier 1's 50.
            Assert.Contains("550", See("[LV 2]"));
            Do("click LV 2");
            See("LEVEL 2");
            Do("click CLAIM");
            See("NICE!");
            // 12 starting pogs plus the 3 pogs from tier 2's pack.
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
            var s = See("Welcome to TorneRex");
            // Newest first: the later posts appear above the welcome post.
            Assert.True(s.IndexOf("v0.0.3") < s.IndexOf("v0.0.2") && s.IndexOf("v0.0.2") < s.IndexOf("Welcome"));
            Do("click BACK");
            See("[NEWS TAP TO VIEW]");

            // After a new process and a fresh build, the badge stays at TAP TO VIEW, showing the
            // visit was kept across the restart.
            NewProcess();
            Assert.True(Player.Build("menu"));
            See("[DAILY QUESTS");
            See("[NEWS TAP TO VIEW]");
        }

        [Theory]
        [InlineData("", "3")]
        [InlineData("2025-02-14T12:00:00Z", "1")]
        [InlineData("2025-03-21T12:00:00Z", null)]
        public void UnreadNews_CountsPostsNewerThanLastVisit(string seen, string badge)
        {
            // Set before the client builds, so the unread count is taken against this last-visit
            // value.
            PlayerPrefs.SetString("tornerex_news_seen", seen);
            NewPlayer();
            var lines = See(badge == null ? "[NEWS TAP TO VIEW]" : "[NEWS NEW POSTS!]").Split('\n').Select(l => l.Trim()).ToList();
            // The line after the NEWS pod holds the unread count; with nothing unread it is the
            // quests pod.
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
            // 700 XP is the total for level 5 (100 + 150 + 200 + 250); 699 leaves the player at
            // level 4.
            _st.Progression.AddXp(Id, xp);
            Do("click DAILY QUESTS");     // any way back to the main menu refreshes the level
            See("DAILY QUESTS");
            Do("click BACK");
            Assert.Contains(trade, See("[LV " + (xp >= 700 ? 5 : 4) + "]"));
        }
    }
}
