// Server stand-in: daily quests — each account gets the seed's quests fresh every UTC day (the day the client counts down to); their progress
// advances on the events their buckets name (match_start, flip, slammer, level) through Quests.Advance, and a
// completed quest is claimed once for its XP (through the ladder) and coins.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public partial class Seed
    {
        public QuestData[] quests;   // the daily quests: defId, title, description, eventType (bucket), target, xpReward, coinReward
    }

    public sealed partial class Account
    {
        public string QuestDay;      // the day Quests belong to
        public QuestData[] Quests;
    }

    public sealed partial class State
    {
        Quests _quests;
        public Quests Quests => _quests ??= new Quests(this);
    }

    public sealed class Quests
    {
        readonly State _st;
        public Quests(State st) { _st = st; }

        public static string Today() => DateTime.UtcNow.ToString("yyyy-MM-dd");

        /// <summary>The account's quests for today (fresh ones once the day has turned).</summary>
        public QuestData[] Of(Account a)
        {
            lock (_st.Gate)
            {
                var day = Today();
                if (a.QuestDay != day || a.Quests == null)
                {
                    a.QuestDay = day;
                    a.Quests = (_st.Seed.quests ?? Array.Empty<QuestData>()).Select(q => new QuestData
                    {
                        id = q.defId + "-" + day, defId = q.defId, title = q.title, description = q.description,
                        eventType = q.eventType, target = q.target, xpReward = q.xpReward, coinReward = q.coinReward,
                    }).ToArray();
                }
                return a.Quests;
            }
        }

        /// <summary>Advances the account's unfinished quests of this bucket by n (clamped to their target).</summary>
        public void Advance(string accountId, string bucket, long n)
        {
            lock (_st.Gate)
            {
                var a = _st.Find(accountId);
                if (a == null || n <= 0) return;
                foreach (var q in Of(a).Where(q => q.eventType == bucket && !q.completed))
                {
                    q.progress = Math.Min(q.target, q.progress + n);
                    q.completed = q.progress >= q.target;
                }
            }
        }
    }

    public static class QuestPaths
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/quests", (HttpContext ctx, State st) =>
            {
                var a = ctx.Account();
                lock (st.Gate) { var qs = st.Quests.Of(a); return State.Json(new QuestsResp { day = a.QuestDay, quests = qs }); }
            });

            // Refusals: 404 not_found, 409 already_claimed | not_completed, each with the message the quests screen shows.
            app.MapPost("/quests/{id}/claim", (string id, HttpContext ctx, State st) =>
            {
                var a = ctx.Account();
                lock (st.Gate)
                {
                    var q = st.Quests.Of(a).FirstOrDefault(x => x.id == id);
                    if (q == null) return State.Json(new QuestClaimResp { error = "not_found", message = "that quest is gone — today's quests are new" }, 404);
                    if (q.claimed) return State.Json(new QuestClaimResp { error = "already_claimed", message = "already claimed" }, 409);
                    if (!q.completed) return State.Json(new QuestClaimResp { error = "not_completed", message = $"not done yet ({q.progress}/{q.target})" }, 409);
                    q.claimed = true;
                    a.Coins += q.coinReward;
                    bool up = st.Progression.AddXp(a.Id, q.xpReward);
                    return State.Json(new QuestClaimResp { claimed = true, xpReward = q.xpReward, coinReward = q.coinReward, level = st.Level(a.TotalXp).level, leveledUp = up });
                }
            });
        }
    }
}
