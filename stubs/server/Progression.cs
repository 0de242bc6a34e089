// Server stand-in: XP and levels (the seed's levelXp table, from the account's total XP) and the rewards path —
// the seed's tiers, one per level, each claimable once the level is reached and only once (coins, a pack's pogs,
// cards drawn from the whole catalog, a slammer).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public partial class Seed
    {
        public TierData[] tiers;     // level, type (coins | card_pack | card | slammer), value (pack or slammer id), amount, label
    }

    public sealed partial class Account
    {
        public readonly HashSet<int> ClaimedTiers = new HashSet<int>();
    }

    public sealed partial class State
    {
        Progression _progression;
        public Progression Progression => _progression ??= new Progression(this);
    }

    public sealed class Progression
    {
        readonly State _st;
        public Progression(State st) { _st = st; }

        /// <summary>Adds XP to the account (its level follows) and advances its quests' level bucket by it.
        /// Returns whether the account gained a level.</summary>
        public bool AddXp(string accountId, long xp)
        {
            lock (_st.Gate)
            {
                var a = _st.Find(accountId);
                if (a == null || xp <= 0) return false;
                int before = _st.Level(a.TotalXp).level;
                a.TotalXp += xp;
                _st.Quests.Advance(accountId, "level", xp);
                return _st.Level(a.TotalXp).level > before;
            }
        }
    }

    public static class ProgressionPaths
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/progression", (HttpContext ctx, State st) =>
            {
                var a = ctx.Account();
                lock (st.Gate)
                {
                    var (level, xp, xpToNext) = st.Level(a.TotalXp);
                    var tiers = (st.Seed.tiers ?? Array.Empty<TierData>()).Select(t => new TierData
                    {
                        level = t.level, type = t.type, value = t.value ?? "", amount = t.amount, label = t.label,
                        unlocked = level >= t.level, claimed = a.ClaimedTiers.Contains(t.level),
                    }).ToArray();
                    return State.Json(new ProgressionResp { level = level, xp = xp, xpToNext = xpToNext, totalXp = a.TotalXp, tiers = tiers });
                }
            });

            // Refusals: 404 not_found, 409 not_unlocked | already_claimed, each with the message the rewards screen shows.
            app.MapPost("/progression/claim/{level:int}", (int level, HttpContext ctx, State st) =>
            {
                var a = ctx.Account();
                lock (st.Gate)
                {
                    var t = (st.Seed.tiers ?? Array.Empty<TierData>()).FirstOrDefault(x => x.level == level);
                    if (t == null) return State.Json(new TierClaimResp { level = level, type = "", error = "not_found", message = "no reward at that level" }, 404);
                    if (st.Level(a.TotalXp).level < level) return State.Json(new TierClaimResp { level = level, type = "", error = "not_unlocked", message = $"reach level {level} to claim this" }, 409);
                    if (!a.ClaimedTiers.Add(level)) return State.Json(new TierClaimResp { level = level, type = "", error = "already_claimed", message = "already claimed" }, 409);
                    var r = new TierClaimResp { claimed = true, level = level, type = t.type, label = t.label, pulls = Array.Empty<string>() };
                    var cat = st.Seed.catalog;
                    switch (t.type)
                    {
                        case "coins":
                            a.Coins += t.amount;
                            r.coins = t.amount;
                            r.label = $"+{t.amount} Coins";
                            break;
                        case "card_pack":
                        {
                            var pack = st.Seed.packs.First(p => p.id == t.value);
                            var pool = cat.defs.Where(d => d.setId == pack.setId && d.spawnWeight > 0).ToList();
                            r.pulls = Enumerable.Range(0, pack.pulls).Select(_ => CollectionPaths.Draw(pool, d => d.spawnWeight).id).ToArray();
                            break;
                        }
                        case "card":
                        {
                            var pool = cat.defs.Where(d => d.spawnWeight > 0).ToList();
                            r.pulls = Enumerable.Range(0, t.amount).Select(_ => CollectionPaths.Draw(pool, d => d.spawnWeight).id).ToArray();
                            break;
                        }
                        case "slammer":
                            r.pulls = Enumerable.Repeat(t.value, Math.Max(1, t.amount)).ToArray();
                            r.slammers = true;
                            break;
                    }
                    foreach (var id in r.pulls) CollectionPaths.Add(r.slammers ? a.Slammers : a.Pogs, id);
                    return State.Json(r);
                }
            });
        }
    }
}
