// Server stand-in: online matches — the quick-match and wager queues, the commit phase where each player fields
// pogs, throws handed to a sim worker (Worker.cs), rounds, results and rewards, forfeits, and the match socket's
// state, recording and chat messages. The stand-in computes no physics: a throw's outcome is the worker's result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorneRex.Sim;
using UnityEngine;

namespace TorneRex.Server
{
    public partial class Seed
    {
        public int matchRounds;                  // rounds in a match (a wager: at most the fewest pogs either side holds)
        public int matchThrowWaitSeconds;        // how long a throw waits for a worker
        public int matchTurnSeconds, matchCommitSeconds; // the turn clock and the commit clock
        public long matchWinCoins, matchLossCoins, matchWinXp, matchLossXp;
    }

    /// <summary>The match record (MatchRecord.cs) with what a match in play holds.</summary>
    public sealed partial class Match
    {
        public string Queue, Status = "OPEN", Winner, EndReason = "";
        public int Round, RoundsTotal, MaxCasual, PileSeed, TurnIndex, LastTurn = -1, ScoreA, ScoreB, AnteA, AnteB, LastCountA, LastCountB;
        public bool Throwing, RoundAuto;
        public DateTime Deadline;                                 // when the running clock (commit or turn) hits zero
        public TimeSpan Left;                                     // the turn clock's time left while a throw is simulated
        public string[] CommitA, CommitB;                         // what each side fields this round (null: not yet)
        public Dictionary<string, int> RemA, RemB;                // wager: pogs each side has left to field
        public readonly List<string> Pile = new List<string>();   // def ids in the pile, in stack order
        public readonly List<string> PileOwner = new List<string>();
        public readonly Dictionary<int, RecResp> Turns = new Dictionary<int, RecResp>();
        public readonly System.Random Rng = new System.Random();
        public string Shooter => TurnIndex % 2 == 0 ? PlayerA : PlayerB;
        public string Other(string id) => id == PlayerA ? PlayerB : PlayerA;
    }

    public sealed partial class State
    {
        /// <summary>A queued match found its second player. Call under Gate.</summary>
        public void Paired(Match m) { AddRecent(m.PlayerA, m.PlayerB); AddRecent(m.PlayerB, m.PlayerA); MatchPaths.Begin(this, m); }
    }

    public static class MatchPaths
    {
        const int DefaultMaxCasual = 6; // the client's own fallback for a casual cap
        [Serializable] public class MatchError { public string error, message; }

        static IResult Error(int status, string code, string message) => State.Json(new MatchError { error = code, message = message }, status);

        // ---- the collection the matches read and change (the collection area keeps it) ----
        static Dictionary<string, int> Owned(Account a) => a.Pogs;
        static IList<string> Deck(Account a) => a.DeckPogs;
        static void GivePog(Account a, string defId, int n)
        {
            a.Pogs[defId] = a.Pogs.GetValueOrDefault(defId) + n;
            if (a.Pogs[defId] <= 0) a.Pogs.Remove(defId);
        }

        /// <summary>What a wager side can field: its deck's pogs it owns, else its whole collection.</summary>
        static Dictionary<string, int> Fieldable(Account a)
        {
            var owned = Owned(a);
            var rem = new Dictionary<string, int>();
            foreach (var id in Deck(a))
                if (owned.TryGetValue(id, out var n) && (rem.TryGetValue(id, out var r) ? r : 0) < n) rem[id] = (rem.TryGetValue(id, out r) ? r : 0) + 1;
            if (rem.Count == 0) foreach (var kv in owned) if (kv.Value > 0) rem[kv.Key] = kv.Value;
            return rem;
        }

        /// <summary>The most a side may field this round: keeps one pog for each later round.</summary>
        public static int MaxCommit(Match m, Dictionary<string, int> rem) => rem.Values.Sum() - (m.RoundsTotal - m.Round);

        /// <summary>Two players met: the match opens at round 1's commit phase. Call under Gate.</summary>
        public static void Begin(State st, Match m)
        {
            m.RoundsTotal = Math.Max(1, st.Seed.matchRounds);
            if (m.MaxCasual <= 0) m.MaxCasual = DefaultMaxCasual;
            if (m.Mode == "STAKES")
            {
                m.RemA = Fieldable(st.Find(m.PlayerA));
                m.RemB = Fieldable(st.Find(m.PlayerB));
                m.RoundsTotal = Math.Max(1, Math.Min(m.RoundsTotal, Math.Min(m.RemA.Values.Sum(), m.RemB.Values.Sum())));
            }
            m.Round = 0;
            NextRound(m);
            Clock(st, m);
            st.Quests.Advance(m.PlayerA, "match_start", 1);
            st.Quests.Advance(m.PlayerB, "match_start", 1);
        }

        static void NextRound(Match m)
        {
            m.Round++;
            m.Status = "COMMIT";
            m.CommitA = m.CommitB = null;
            m.PileSeed = m.Rng.Next(1, int.MaxValue);
            // The final round is fielded automatically: a wager side's remaining pogs, a casual side's last count.
            m.RoundAuto = m.Round > 1 && m.Round == m.RoundsTotal;
            if (!m.RoundAuto) return;
            m.CommitA = m.Mode == "STAKES" ? Flat(m.RemA) : new string[m.LastCountA];
            m.CommitB = m.Mode == "STAKES" ? Flat(m.RemB) : new string[m.LastCountB];
        }

        static string[] Flat(Dictionary<string, int> rem) => rem.SelectMany(kv => Enumerable.Repeat(kv.Key, kv.Value)).ToArray();

        /// <summary>Both sides fielded: the pile is their pogs, shuffled by the round's seed.</summary>
        static void BuildPile(State st, Match m)
        {
            var items = new List<(string def, string owner)>();
            foreach (var (side, commit) in new[] { (m.PlayerA, m.CommitA), (m.PlayerB, m.CommitB) })
            {
                var acc = st.Find(side);
                var deck = Deck(acc);
                for (int i = 0; i < commit.Length; i++)
                {
                    // a casual side fields a count: its deck's pogs in turn (common pogs without a deck)
                    var def = m.Mode == "STAKES" ? commit[i] : deck.Count > 0 ? deck[i % deck.Count] : "common";
                    items.Add((def, side));
                    if (m.Mode != "STAKES") continue;
                    var rem = side == m.PlayerA ? m.RemA : m.RemB;
                    rem[def]--;
                    if (rem[def] <= 0) rem.Remove(def);
                    GivePog(acc, def, -1);
                }
                if (side == m.PlayerA) { m.AnteA += m.Mode == "STAKES" ? commit.Length : 0; m.LastCountA = commit.Length; }
                else { m.AnteB += m.Mode == "STAKES" ? commit.Length : 0; m.LastCountB = commit.Length; }
            }
            var rng = new System.Random(m.PileSeed);
            items = items.OrderBy(_ => rng.Next()).ToList();
            m.Pile.Clear(); m.PileOwner.Clear();
            foreach (var (def, owner) in items) { m.Pile.Add(def); m.PileOwner.Add(owner); }
            m.Status = "ACTIVE";
            Clock(st, m);
        }

        /// <summary>Starts the clock of the phase the match is in: the commit clock, or the turn clock.</summary>
        static void Clock(State st, Match m) => m.Deadline = DateTime.UtcNow.AddSeconds(m.Status == "COMMIT" ? st.Seed.matchCommitSeconds : st.Seed.matchTurnSeconds);

        /// <summary>A clock at zero: the player on turn loses; a casual side that hasn't fielded fields a random
        /// count, a wager side that hasn't loses (neither fielded: no winner). Call under Gate.</summary>
        static void Expire(State st, Match m)
        {
            if ((m.Status != "COMMIT" && m.Status != "ACTIVE") || m.Throwing || DateTime.UtcNow < m.Deadline) return;
            if (m.Status == "ACTIVE") Finish(st, m, m.Other(m.Shooter), "TIMEOUT");
            else if (m.Mode == "STAKES") Finish(st, m, m.CommitA == null ? (m.CommitB == null ? null : m.PlayerB) : m.PlayerA, "COMMIT_TIMEOUT");
            else
            {
                var rng = new System.Random(m.PileSeed);
                m.CommitA ??= new string[rng.Next(1, m.MaxCasual + 1)];
                m.CommitB ??= new string[rng.Next(1, m.MaxCasual + 1)];
                BuildPile(st, m);
            }
            PushState(st, m);
        }

        /// <summary>Ends the match: the winner (null on a tie), the reason, and each side's coins, XP and quests.</summary>
        static void Finish(State st, Match m, string winner, string reason)
        {
            m.Status = "DONE"; m.Winner = winner; m.EndReason = reason;
            // a forfeited wager: the pogs still in the pile go to the winner, and count as won
            if (m.Mode == "STAKES" && winner != null)
            {
                foreach (var def in m.Pile) GivePog(st.Find(winner), def, 1);
                if (winner == m.PlayerA) m.ScoreA += m.Pile.Count; else m.ScoreB += m.Pile.Count;
            }
            m.Pile.Clear(); m.PileOwner.Clear();
            foreach (var id in new[] { m.PlayerA, m.PlayerB })
            {
                var acc = st.Find(id);
                bool won = id == winner;
                acc.Coins += won ? st.Seed.matchWinCoins : st.Seed.matchLossCoins;
                st.Progression.AddXp(id, won ? st.Seed.matchWinXp : st.Seed.matchLossXp);
            }
        }

        public static StateResp View(State st, Match m, string me)
        {
            bool isA = me == m.PlayerA;
            var rem = (isA ? m.RemA : m.RemB) ?? new Dictionary<string, int>();
            return new StateResp
            {
                status = m.Status, mode = m.Mode, activePlayer = m.Status == "ACTIVE" ? m.Shooter : "",
                playerA = m.PlayerA, playerB = m.PlayerB ?? "",
                playerAName = st.Find(m.PlayerA)?.Handle ?? "", playerBName = st.Find(m.PlayerB)?.Handle ?? "",
                winner = m.Winner ?? "", endReason = m.EndReason,
                isYourTurn = m.Status == "ACTIVE" && m.Shooter == me,
                turnIndex = m.TurnIndex, pile = m.Pile.Count, pileCount = m.Pile.Count, pileDefIds = m.Pile.ToArray(),
                scoreA = m.ScoreA, scoreB = m.ScoreB, lastCommittedTurn = m.LastTurn, pileSeed = m.PileSeed,
                wagerAnte = isA ? m.AnteA : m.AnteB,
                turnSecondsRemaining = m.Status != "COMMIT" && m.Status != "ACTIVE" ? 0
                    : Math.Max(0, (int)Math.Ceiling((m.Throwing ? m.Left : m.Deadline - DateTime.UtcNow).TotalSeconds)),
                maxCasual = m.Mode == "STAKES" ? 0 : m.MaxCasual,
                round = m.Round, roundsTotal = m.RoundsTotal,
                phase = m.Status == "COMMIT" ? "commit" : m.Status == "ACTIVE" ? "throw" : "",
                roundAuto = m.RoundAuto,
                yourCommitted = (isA ? m.CommitA : m.CommitB) != null,
                oppCommitted = (isA ? m.CommitB : m.CommitA) != null,
                yourRemainingDefs = rem.Keys.ToArray(), yourRemainingCounts = rem.Values.ToArray(),
                yourMaxCommit = m.Mode == "STAKES" ? MaxCommit(m, rem) : 0,
            };
        }

        /// <summary>A socket message: the DTO's JSON with its `type` first.</summary>
        public static string Typed(string type, object dto) => "{\"type\":\"" + type + "\"," + JsonUtility.ToJson(dto).Substring(1);

        /// <summary>Pushes each player their own view of the match. Call under Gate or not.</summary>
        public static void PushState(State st, Match m)
        {
            foreach (var id in new[] { m.PlayerA, m.PlayerB })
                if (id != null) _ = st.Push(id, Typed("state", View(st, m, id)));
        }

        static Match Mine(State st, HttpContext ctx, string id, out Account me)
        {
            me = ctx.Account();
            if (!st.Matches.TryGetValue(id, out var m) || (m.PlayerA != me.Id && m.PlayerB != me.Id)) return null;
            Expire(st, m); // the clocks are checked on each request of the match, and by the timer (Map)
            return m;
        }

        static IResult Queue(State st, Account me, string queue, string mode, int maxCasual)
        {
            lock (st.Gate)
            {
                var m = st.Matches.Values.FirstOrDefault(x => x.Queue == queue && x.Status != "DONE" && (x.PlayerA == me.Id || x.PlayerB == me.Id));
                if (m == null)
                {
                    m = st.Matches.Values.FirstOrDefault(x => x.Queue == queue && x.Status == "OPEN" && x.PlayerA != me.Id);
                    if (m != null) { m.PlayerB = me.Id; st.Paired(m); PushState(st, m); }
                    else
                    {
                        m = new Match { Id = Guid.NewGuid().ToString(), Mode = mode, Queue = queue, PlayerA = me.Id, MaxCasual = maxCasual };
                        st.Matches[m.Id] = m;
                    }
                }
                return State.Json(new QuickResp
                {
                    matchId = m.Id, role = m.PlayerA == me.Id ? "A" : "B", status = m.Status,
                    opponent = st.Find(m.Other(me.Id))?.Handle ?? "",
                });
            }
        }

        public static void Map(WebApplication app)
        {
            var state = app.Services.GetRequiredService<State>();
            // A light timer ends idle matches whose clock ran out (and pushes their state).
            var clock = new System.Threading.Timer(_ => { lock (state.Gate) foreach (var m in state.Matches.Values) Expire(state, m); }, null, 1000, 1000);
            app.Lifetime.ApplicationStopping.Register(() => clock.Dispose());

            // Casual queue: players asking with the same stake meet; the stake is the most pogs each fields a round.
            app.MapPost("/quickmatch", (HttpContext ctx, State st) =>
            {
                int stake = int.TryParse(ctx.Request.Query["stake"], out var s) && s > 0 ? s : DefaultMaxCasual;
                return Queue(st, ctx.Account(), "CASUAL:" + stake, "CASUAL", stake);
            });

            app.MapPost("/wager", (HttpContext ctx, State st) =>
            {
                var me = ctx.Account();
                lock (st.Gate)
                    if (Fieldable(me).Count == 0) return Error(400, "INSUFFICIENT_POGS", "you need at least 1 pog to wager");
                return Queue(st, me, "STAKES", "STAKES", 0);
            });

            app.MapGet("/matches/{id}/state", (string id, HttpContext ctx, State st) =>
            {
                lock (st.Gate)
                {
                    var m = Mine(st, ctx, id, out var me);
                    return m == null ? Error(404, "NOT_FOUND", "no such match") : State.Json(View(st, m, me.Id));
                }
            });

            app.MapPost("/matches/{id}/commit", async (string id, HttpContext ctx, State st) =>
            {
                var req = await State.Body<WireCommitReq>(ctx);
                lock (st.Gate)
                {
                    var m = Mine(st, ctx, id, out var me);
                    if (m == null) return Error(404, "NOT_FOUND", "no such match");
                    bool isA = m.PlayerA == me.Id;
                    if (m.Status != "COMMIT" || (isA ? m.CommitA : m.CommitB) != null) return Error(409, "NOT_COMMIT", "nothing to field now");
                    string[] commit;
                    if (m.Mode == "STAKES")
                    {
                        var rem = isA ? m.RemA : m.RemB;
                        commit = req.items ?? Array.Empty<string>();
                        if (commit.Length < 1 || commit.Length > MaxCommit(m, rem)
                            || commit.GroupBy(d => d).Any(g => !rem.TryGetValue(g.Key, out var n) || g.Count() > n))
                            return Error(400, "BAD_COMMIT", "field between 1 and " + MaxCommit(m, rem) + " of your remaining pogs");
                    }
                    else
                    {
                        if (req.count < 1 || req.count > m.MaxCasual) return Error(400, "BAD_COMMIT", "field between 1 and " + m.MaxCasual + " pogs");
                        commit = new string[req.count];
                    }
                    if (isA) m.CommitA = commit; else m.CommitB = commit;
                    if (m.CommitA != null && m.CommitB != null) BuildPile(st, m);
                    PushState(st, m);
                    return State.Json(View(st, m, me.Id));
                }
            });

            app.MapPost("/matches/{id}/throw", async (string id, HttpContext ctx, State st) =>
            {
                var req = await State.Body<WireThrowReq>(ctx);
                Match m; Account me; WireJob job;
                lock (st.Gate)
                {
                    m = Mine(st, ctx, id, out me);
                    if (m == null) return Error(404, "NOT_FOUND", "no such match");
                    if (m.Status != "ACTIVE" || m.Shooter != me.Id || m.Throwing || req.turnIndex != m.TurnIndex)
                        return Error(409, "NOT_YOUR_TURN", "not your turn");
                    m.Throwing = true;
                    m.Left = m.Deadline - DateTime.UtcNow; // the turn clock stops while the throw is simulated
                    job = new WireJob
                    {
                        jobId = Guid.NewGuid().ToString(), seed = m.PileSeed, count = m.Pile.Count, input = req.input ?? new WireThrowInput(),
                        defIds = m.Pile.ToArray(), slammerDefId = string.IsNullOrEmpty(req.slammerDefId) ? "standard" : req.slammerDefId,
                        catalogVersion = st.Seed.catalog?.version ?? 0,
                    };
                }
                var r = await st.RunJob(job, TimeSpan.FromSeconds(st.Seed.matchThrowWaitSeconds > 0 ? st.Seed.matchThrowWaitSeconds : 25));
                lock (st.Gate)
                {
                    m.Throwing = false;
                    m.Deadline = DateTime.UtcNow + m.Left;
                    if (r == null) return Error(503, "NO_WORKER", "no sim worker ran the throw — try again");
                    if (m.Status != "ACTIVE" || m.TurnIndex != req.turnIndex) return Error(409, "MATCH_MOVED", "the match moved on");
                    int ti = m.TurnIndex;
                    var won = (r.wonIndices ?? Array.Empty<int>()).Where(i => i >= 0 && i < m.Pile.Count).Distinct().OrderByDescending(i => i).ToList();
                    foreach (var i in won)
                    {
                        if (m.Mode == "STAKES") GivePog(me, m.Pile[i], 1); // a wager pog goes to whoever flipped it
                        m.Pile.RemoveAt(i); m.PileOwner.RemoveAt(i);
                    }
                    if (me.Id == m.PlayerA) m.ScoreA += won.Count; else m.ScoreB += won.Count;
                    st.Quests.Advance(me.Id, "slammer", 1);
                    st.Quests.Advance(me.Id, "flip", won.Count);
                    var rec = new RecResp { turnIndex = ti, seed = job.seed, outcome = "won " + won.Count, recordingJson = r.recordingJson };
                    m.Turns[ti] = rec;
                    m.LastTurn = ti;
                    m.TurnIndex++;
                    m.PileSeed = m.Rng.Next(1, int.MaxValue); // the next turn deals what is left afresh
                    if (m.Pile.Count == 0)
                    {
                        if (m.Round < m.RoundsTotal) { NextRound(m); if (m.RoundAuto) BuildPile(st, m); }
                        else Finish(st, m, m.ScoreA == m.ScoreB ? null : m.ScoreA > m.ScoreB ? m.PlayerA : m.PlayerB, "SCORE");
                    }
                    Clock(st, m);
                    foreach (var p in new[] { m.PlayerA, m.PlayerB }) _ = st.Push(p, Typed("recording", rec));
                    PushState(st, m);
                    return State.Json(new ThrowResp
                    {
                        status = m.Status, nextPlayer = m.Status == "ACTIVE" ? m.Shooter : "", finalHash = r.finalHashHex,
                        recordingJson = r.recordingJson, won = won.Count, remaining = m.Pile.Count, turnIndex = ti,
                    });
                }
            });

            app.MapGet("/matches/{id}/turns/{n:int}/recording", (string id, int n, HttpContext ctx, State st) =>
            {
                lock (st.Gate)
                {
                    var m = Mine(st, ctx, id, out _);
                    return m != null && m.Turns.TryGetValue(n, out var rec) ? State.Json(rec) : Error(404, "NOT_FOUND", "no such turn");
                }
            });

            // Leaving a live match forfeits it to the other player; leaving the queue just closes it.
            app.MapPost("/matches/{id}/leave", (string id, HttpContext ctx, State st) =>
            {
                lock (st.Gate)
                {
                    var m = Mine(st, ctx, id, out var me);
                    if (m == null) return Error(404, "NOT_FOUND", "no such match");
                    if (m.Status == "OPEN") { m.Status = "DONE"; m.EndReason = "CANCELLED"; }
                    else if (m.Status != "DONE") { Finish(st, m, m.Other(me.Id), "FORFEIT"); PushState(st, m); }
                    return State.Json(View(st, m, me.Id));
                }
            });

            // Match chat over the socket: reaches both players, the sender's name attached.
            state.OnMessage["chat"] = (acc, json) =>
            {
                ChatOut c;
                try { c = JsonUtility.FromJson<ChatOut>(json); } catch (ArgumentException) { return; }
                if (c == null || string.IsNullOrWhiteSpace(c.text)) return;
                Match m;
                lock (state.Gate) if (!state.Matches.TryGetValue(c.matchId ?? "", out m) || (m.PlayerA != acc.Id && m.PlayerB != acc.Id)) return;
                var msg = JsonUtility.ToJson(new ChatWire { type = "chat", from = acc.Handle, fromId = acc.Id, text = c.text });
                foreach (var p in new[] { m.PlayerA, m.PlayerB }) if (p != null) _ = state.Push(p, msg);
            };
        }
    }
}
