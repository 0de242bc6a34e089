/*
 * Drives online matches end to end: the on-screen client, signed in as Ace, plays against an Opp
 * account that calls the server's HTTP paths directly, while the tests read the server store _st
 * to check accounts and match state. Throws are simulated in one of two ways: a WorkerClient added
 * to the scene runs them, or the test takes each queued job with TakeJob and answers it with
 * CompleteJob, which lets it choose what a throw wins. QuickMatchToHud is the shared route into a
 * match. The client queues first, the Opp joins as player B, both field pogs, and it returns once
 * the client shows YOUR TURN.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorneRex.Server;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>Online matches: the client (MenuUI) against a second player speaking the server's paths, the stand-in
    /// and (where a throw runs) a WorkerClient in the same scene.</summary>
    public class MatchTests : EngineTest
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so StartServer runs before each one.
        /// </summary>
        public MatchTests() => StartServer();

        /// <summary>The other player: an account that calls the paths itself.</summary>
        sealed class Opp
        {
            /// <summary>
            /// Id and Handle are only filled when the constructor signs up a new account; wrapping
            /// an existing token leaves them null.
            /// </summary>
            public string Token, Id, Handle;
            readonly MatchTests _t;
            public Opp(MatchTests t, string name, string token = null)
            {
                _t = t;
                Token = token;
                // A given token wraps a session that already exists, such as the client's own, so
                // no sign-up happens.
                if (token != null) return;
                Token = t.SignUp(name + "@x.com", name);
                // /me supplies the account id and handle that later assertions compare against,
                // for example the winner.
                var me = JsonUtility.FromJson<MeResp>(Call(HttpMethod.Get, "/me"));
                Id = me.accountId; Handle = me.handle;
            }
            /// <summary>
            /// Start returns the request still in flight, so a throw can stay open while the test
            /// answers its worker job; Call returns the response body.
            /// </summary>
            public Task<HttpResponseMessage> Start(HttpMethod m, string path, string body = null) => _t.Send(Token, m, path, body);
            public string Call(HttpMethod m, string path, string body = null) => _t.Http(Token, m, path, body);
            public StateResp StateOf(string match) => JsonUtility.FromJson<StateResp>(Call(HttpMethod.Get, $"/matches/{match}/state"));
        }

        /// <summary>
        /// The client is looked up by name on every use and is null until the start builds it,
        /// hence the ?. inside the Until checks.
        /// </summary>
        static OnlineClient Client => GameObject.Find("TorneRex_OnlineClient")?.GetComponent<OnlineClient>();

        /// <summary>The client as the start builds it, registered and named, on the main menu.</summary>
        Account SignIn()
        {
            Register("me@x.com", "Ace");
            // The account is read back from the store under its Gate lock, so the test can inspect
            // and edit its pogs, slammers and coins.
            lock (_st.Gate) return _st.FindByEmail("me@x.com");
        }

        /// <summary>
        /// The worker points at the same server URL, so throws the client queues are simulated
        /// inside the scene.
        /// </summary>
        void AddWorker() => new GameObject("Worker").AddComponent<WorkerClient>().serverUrl = _url;

        /// <summary>Queues the client for a quick match, pairs the other player with it and has both field pogs.</summary>
        (Opp opp, string match) QuickMatchToHud()
        {
            Do("click PLAY"); Do("click QUICKMATCH");
            See("searching for a match…");
            // The opponent joins only once the client is queued, which is why its quickmatch pairs
            // at once as B in COMMIT.
            Until(() => Client?.MatchId != null, "never queued");
            var opp = new Opp(this, "Rival");
            var q = JsonUtility.FromJson<QuickResp>(opp.Call(HttpMethod.Post, "/quickmatch?stake=4"));
            Assert.Equal(("B", "COMMIT"), (q.role, q.status));
            See("[FIELD 3 POGS]");
            Assert.Contains("Rival#2 is picking…", Screen());
            // The opponent fields 2. With the client's 4 that makes the pile of 6 seen later.
            opp.Call(HttpMethod.Post, $"/matches/{q.matchId}/commit", "{\"count\":2}");
            See("✓ Rival#2 is ready");
            Do("click +"); Do("click +");
            // The client starts at 3; the first + reaches the cap of 4 and the second + leaves it
            // at 4.
            Assert.Contains("[FIELD 4 POGS]", Screen()); // the cap is the stake
            Do("click FIELD");
            See("YOUR TURN");
            return (opp, q.matchId);
        }

        [Fact]
        public void QuickMatch_ThrowRunsOnWorker_ChatReaches_ForfeitShowsResults_Rematch()
        {
            SignIn();
            AddWorker();
            var (opp, match) = QuickMatchToHud();
            // The pile of 6 is the client's 4 plus the opponent's 2.
            Assert.Contains("Round 1/4  ·  You 0 : 0 Rival#2  ·  pile 6", Screen());
            Do("type  = good luck");
            See("Ace#1: good luck");
            // Holding the press for 30 frames of 1/60 s (half a second) before release makes the
            // throw.
            Do("mouse 960 540"); Do("press");
            for (int i = 0; i < 30; i++) Engine.Frame(1f / 60f);
            Do("release");
            See("slamming…");
            var view = UnityEngine.Object.FindAnyObjectByType<OnlineMatchView>();
            Until(() => view.IsPlaying, "the recording never played");
            var s = opp.StateOf(match);
            // After one throw the turn index is 1 and turn 0 is committed, and the client's score
            // equals what left the pile: a pile of 4 means scoreA 2.
            Assert.Equal((1, 0, s.scoreA), (s.turnIndex, s.lastCommittedTurn, 6 - s.pile));
            // the pile not yet cleared: the other's turn; cleared: the round's summary
            See(s.pile > 0 ? $"You {s.scoreA} : 0 Rival#2  ·  pile {s.pile}" : "ROUND 1 COMPLETE");
            if (s.pile > 0) See("Rival#2 is up");

            // The opponent leaving forfeits the match, so the client wins.
            opp.Call(HttpMethod.Post, $"/matches/{match}/leave");
            See("YOU WIN!");
            foreach (var line in new[] { "Rival#2 left the match", "Round 1:  You", "+50 coins", "[ADD Rival#2]" }) See(line);
            Do("click REMATCH");
            See("searching for a match…");
            // The new MatchId has to differ from the finished match; the old id being still set
            // must not satisfy the wait.
            Until(() => Client?.MatchId != null && Client.MatchId != match, "REMATCH never queued");
            // The opponent lands straight in COMMIT because the client is already waiting in the
            // queue.
            Assert.Equal("COMMIT", JsonUtility.FromJson<QuickResp>(opp.Call(HttpMethod.Post, "/quickmatch?stake=4")).status);
            See("[FIELD 3 POGS]");
        }

        [Fact]
        public void MenuDuringMatch_LeaveAndForfeit_OtherWins()
        {
            SignIn();
            var (opp, match) = QuickMatchToHud();
            Do("click MENU");
            See("Leaving now forfeits the match to your opponent.");
            Do("click LEAVE & FORFEIT");
            See("[PLAY");
            // The forfeit is polled for, and the winner and reason are checked only once the
            // status reads DONE.
            Until(() => opp.StateOf(match).status == "DONE", "the match never ended");
            var s = opp.StateOf(match);
            Assert.Equal((opp.Id, "FORFEIT"), (s.winner, s.endReason));
        }

        [Fact]
        public void WagerMatch_FieldChosenPogs_ForfeitMovesThemAndCollectionsAgree()
        {
            var me = SignIn();
            var opp = new Opp(this, "Rival");
            // The combined pog count of both accounts is the baseline, used to show the wager only
            // moves pogs between them.
            int total; lock (_st.Gate) total = me.Pogs.Values.Sum() + _st.Find(opp.Id).Pogs.Values.Sum();
            Do("click PLAY"); Do("click WAGER MATCH");
            See("You own 12 pogs");
            Do("click WAGER & PLAY");
            See("searching for a match…");
            Until(() => Client?.MatchId != null, "never queued");
            var q = JsonUtility.FromJson<QuickResp>(opp.Call(HttpMethod.Post, "/wager"));
            See("Skull Crusher");
            // − 0 + per row; the + after Skull Crusher's row three times: its cap is the 3 owned
            var items = DeviceScreen.Sources.SelectMany(f => f()).ToList();
            var plus = items.Skip(items.FindIndex(i => (i.Label ?? "").Contains("Skull Crusher"))).First(i => i.Kind == "button" && i.Label == "+");
            // Four clicks with one frame each still field only 3, the number owned.
            for (int i = 0; i < 4; i++) { plus.Click(); Engine.Frame(1f / 60f); }
            See("[FIELD 3 POGS]");
            Do("click FIELD");
            var s = opp.StateOf(q.matchId);
            // Committing vault_crown is refused; then the opponent fields two copies of its first
            // remaining def.
            Assert.Equal("BAD_COMMIT", JsonUtility.FromJson<MatchPaths.MatchError>(opp.Call(HttpMethod.Post, $"/matches/{q.matchId}/commit", "{\"items\":[\"vault_crown\"]}")).error);
            opp.Call(HttpMethod.Post, $"/matches/{q.matchId}/commit", $"{{\"items\":[\"{s.yourRemainingDefs[0]}\",\"{s.yourRemainingDefs[0]}\"]}}");
            See("WAGER");
            // Five pogs sit in the pile: the client's 3 plus the opponent's 2.
            lock (_st.Gate) Assert.Equal(total - 5, me.Pogs.Values.Sum() + _st.Find(opp.Id).Pogs.Values.Sum()); // staked in the pile
            opp.Call(HttpMethod.Post, $"/matches/{q.matchId}/leave");
            See("YOU WIN!");
            See("+2 pogs");
            lock (_st.Gate)
            {
                // The win returns the client's 3 and adds the opponent's 2: 12 − 3 + 3 + 2 = 14.
                Assert.Equal(14, me.Pogs.Values.Sum());
                Assert.Equal(3, me.Pogs["street_skull"]);
                // Across both accounts the total matches the baseline again, so no pog was created
                // or lost.
                Assert.Equal(total, me.Pogs.Values.Sum() + _st.Find(opp.Id).Pogs.Values.Sum());
            }
        }

        [Fact]
        public void InviteAcceptedFromDock_StartsTheMatchOnBoth()
        {
            var me = SignIn();
            var opp = new Opp(this, "Rival");
            // Wrapping the client's own session token lets the test accept the friend request on
            // the client's behalf.
            var mine = new Opp(this, null, AuthSession.AccessToken);
            opp.Call(HttpMethod.Post, "/friends/request", "{\"handle\":\"Ace#1\"}");
            var f = JsonUtility.FromJson<FriendsResp>(mine.Call(HttpMethod.Get, "/friends"));
            var link = f.incoming[0].id;
            mine.Call(HttpMethod.Post, $"/friends/{link}/respond", "{\"accept\":true}");
            // The invite is only sent once the client's social socket is online, so it arrives
            // live in the dock.
            Until(() => me != null && _st.Online(me), "the client's social socket never opened");
            opp.Call(HttpMethod.Post, "/invites", $"{{\"toId\":\"{me.Id}\",\"mode\":\"CASUAL\"}}");
            See("Rival#2 invites you to a match. Accept?");
            Do("click ACCEPT");
            See("[FIELD 3 POGS]");
            var s = opp.StateOf(Client.MatchId);
            // The invited match opens in COMMIT, round 1, with the inviter as player A.
            Assert.Equal(("COMMIT", 1, opp.Id), (s.status, s.round, s.playerA));
        }

        [Fact]
        public void SlammerPicker_SendsTheChosenSlammer()
        {
            var me = SignIn();
            // Giving the account a brick and putting it in the deck makes the Brick button appear
            // in the HUD.
            lock (_st.Gate) { me.Slammers["brick"] = 1; me.DeckSlammers = new[] { "standard", "brick" }; }
            var (opp, match) = QuickMatchToHud();
            See("[Brick]");
            Do("click Brick");
            // No worker is in this scene, so the throw's job stays queued until TakeJob takes it.
            Client.RequestThrow(1f);
            WireJob job = null;
            Until(() => (job = _st.TakeJob()) != null, "no job queued");
            Assert.Equal("brick", job.slammerDefId);
        }

        /// <summary>The clocks: the player on turn who doesn't slam loses (Results says so); a simulated throw stops
        /// the clock; at the commit clock's end a casual side is fielded a random count, a wager side that didn't field loses, and
        /// with neither fielded nobody wins.</summary>
        [Fact]
        public void Clocks_TurnTimeoutLoses_ThrowStopsTheClock_CommitTimeouts()
        {
            // A 3 s turn clock lets the client's turn run out within the test.
            _st.Seed.matchTurnSeconds = 3;
            var me = SignIn();
            var (opp, match) = QuickMatchToHud();
            See("s — your turn to slam");
            See("you ran out of time");
            var s = opp.StateOf(match);
            Assert.Equal((opp.Id, "TIMEOUT"), (s.winner, s.endReason));
            // The timed-out side is paid the same coins as a forfeit loss.
            Assert.Equal(_st.Seed.startingCoins + _st.Seed.matchLossCoins, me.Coins); // as a forfeit

            // Both clocks are set to 2 s for the server-only matches that follow.
            _st.Seed.matchCommitSeconds = _st.Seed.matchTurnSeconds = 2;
            var a = new Opp(this, "Ann");
            var b = new Opp(this, "Bob");
            var m = JsonUtility.FromJson<QuickResp>(a.Call(HttpMethod.Post, "/quickmatch?stake=3")).matchId;
            b.Call(HttpMethod.Post, "/quickmatch?stake=3");
            // In COMMIT the remaining seconds reported are the commit clock's 2.
            Assert.Equal(("COMMIT", 2), (a.StateOf(m).status, a.StateOf(m).turnSecondsRemaining));
            Until(() => a.StateOf(m).status == "ACTIVE", "nobody was fielded");
            s = a.StateOf(m);
            // Neither side fielded, so each was given a random count; with stake 3 the pile lands
            // between 2 and 6.
            Assert.InRange(s.pile, 2, 6);
            // The throw request is left pending while its job stays unanswered.
            var t = (s.isYourTurn ? a : b).Start(HttpMethod.Post, $"/matches/{m}/throw", $"{{\"turnIndex\":{s.turnIndex}}}");
            WireJob job = null;
            Assert.True(SpinWait.SpinUntil(() => (job = _st.TakeJob()) != null, 5000));
            // Waiting 2.5 s, past the 2 s turn clock, while the job is open shows the throw
            // stopped the clock, since the match is still ACTIVE.
            Thread.Sleep(2500);
            Assert.Equal("ACTIVE", a.StateOf(m).status);
            // Answering with no won indices completes the turn without moving any pog.
            _st.CompleteJob(new WireResult { jobId = job.jobId, wonIndices = new int[0], recordingJson = "{}" });
            Assert.Equal("ACTIVE", JsonUtility.FromJson<ThrowResp>(t.Result.Content.ReadAsStringAsync().Result).status);
            // The next turn starts at index 1 with a fresh 2 s clock.
            Assert.Equal((1, 2), (a.StateOf(m).turnIndex, a.StateOf(m).turnSecondsRemaining));

            // The first pass has Ann field and win on timeout; the second has nobody field, which
            // leaves an empty winner.
            foreach (var annFields in new[] { true, false })
            {
                m = JsonUtility.FromJson<QuickResp>(a.Call(HttpMethod.Post, "/wager")).matchId;
                b.Call(HttpMethod.Post, "/wager");
                if (annFields) a.Call(HttpMethod.Post, $"/matches/{m}/commit", $"{{\"items\":[\"{a.StateOf(m).yourRemainingDefs[0]}\"]}}");
                Until(() => a.StateOf(m).status == "DONE", "the wager never timed out");
                s = a.StateOf(m);
                Assert.Equal((annFields ? a.Id : "", "COMMIT_TIMEOUT"), (s.winner, s.endReason));
            }
            // the client in a wager nobody fields: no winner, so no side is told it lost
            Do("click MAIN MENU"); Do("click PLAY"); Do("click WAGER MATCH");
            See("You own 12 pogs");
            Do("click WAGER & PLAY");
            Until(() => Client?.MatchId != null, "never queued");
            // Bob joins the client's wager and neither side fields, so it ends with no winner and
            // WonMatch stays null.
            b.Call(HttpMethod.Post, "/wager");
            See("match over");
            Assert.Null(Client.WonMatch);
        }

        /// <summary>The rules the client rests on: the commit caps, rounds ending with their piles, scores, the
        /// automatic final round, and the winner's rewards — a stand-in worker flips what it is told.</summary>
        [Fact]
        public void Rules_CommitCaps_RoundsScoresAndResult()
        {
            var a = new Opp(this, "Ann");
            var b = new Opp(this, "Bob");
            // Both sides stake 2, so a commit count must be 1 or 2.
            var m = JsonUtility.FromJson<QuickResp>(a.Call(HttpMethod.Post, "/quickmatch?stake=2")).matchId;
            b.Call(HttpMethod.Post, "/quickmatch?stake=2");
            // Counts 0 and 3 fall outside 1..2 and are refused.
            foreach (var n in new[] { 0, 3 })
                Assert.Equal("BAD_COMMIT", JsonUtility.FromJson<MatchPaths.MatchError>(a.Call(HttpMethod.Post, $"/matches/{m}/commit", $"{{\"count\":{n}}}")).error);
            long coins = _st.Find(a.Id).Coins;
            for (int round = 1; round <= 4; round++)
            {
                var s = a.StateOf(m);
                // There are four rounds, and only the last is filled automatically.
                Assert.Equal((round, 4, round == 4), (s.round, s.roundsTotal, s.roundAuto));
                if (round < 4)
                {
                    Assert.Equal("COMMIT", s.status);
                    // Commits of 2 and 1 give the pile of 3 that the next check expects; the
                    // automatic round 4 also yields 3.
                    a.Call(HttpMethod.Post, $"/matches/{m}/commit", "{\"count\":2}");
                    b.Call(HttpMethod.Post, $"/matches/{m}/commit", "{\"count\":1}");
                }
                s = a.StateOf(m);
                Assert.Equal(("ACTIVE", 3), (s.status, s.pileDefIds.Length));
                // the shooter flips one pog, then the other the remaining two
                foreach (var flip in new[] { new[] { 0 }, new[] { 0, 1 } })
                {
                    // The shooter is whoever the state says is on turn, read again before each
                    // throw.
                    var shooter = a.StateOf(m).isYourTurn ? a : b;
                    var t = shooter.Start(HttpMethod.Post, $"/matches/{m}/throw", $"{{\"turnIndex\":{a.StateOf(m).turnIndex}}}");
                    WireJob job = null;
                    Assert.True(SpinWait.SpinUntil(() => (job = _st.TakeJob()) != null, 5000));
                    _st.CompleteJob(new WireResult { jobId = job.jobId, wonIndices = flip, recordingJson = "{}" });
                    // The throw response reports as won exactly the indices the job was answered
                    // with.
                    Assert.Equal(flip.Length, JsonUtility.FromJson<ThrowResp>(t.Result.Content.ReadAsStringAsync().Result).won);
                }
            }
            var end = a.StateOf(m);
            // Four rounds of 3 pogs give 12 in all, split 4 to 8, so Bob wins.
            Assert.Equal(("DONE", 4, 8, b.Id), (end.status, end.scoreA, end.scoreB, end.winner));
            // Ann, the loser, gains matchLossCoins over her count before round 1.
            Assert.Equal(coins + _st.Seed.matchLossCoins, _st.Find(a.Id).Coins);
        }
    }
}
