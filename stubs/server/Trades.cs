// Server stand-in: player-to-player trades between online friends — an invite (trade_invite), accepted (trade_start
// and trade_state to both) or declined; each side stakes pogs it owns and locks; a change of stake unlocks both, and
// when both are locked the staked pogs swap collections (trade_confirmed). Cancelling or declining tells both
// (trade_cancelled); a stake that can't be met is told to its side (trade_error).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public sealed class Trade
    {
        public string Id, A, B, Status = "invited"; // invited | open | done | cancelled
        public List<string> AItems = new List<string>(), BItems = new List<string>();
        public bool ALocked, BLocked;
    }

    public sealed partial class State
    {
        public readonly Dictionary<string, Trade> Trades = new Dictionary<string, Trade>();
    }

    public static class TradePaths
    {
        const int MaxStake = 10; // the trade window stakes at most 10 pogs

        static TradeStateMsg View(State st, Trade t) => new TradeStateMsg
        {
            type = "trade_state", id = t.Id, status = t.Status, aId = t.A, bId = t.B,
            aHandle = st.Find(t.A)?.Handle, bHandle = st.Find(t.B)?.Handle,
            aItems = t.AItems.Select((d, i) => new TradeStageItem { instanceId = t.Id + ":a" + i, defId = d }).ToArray(),
            bItems = t.BItems.Select((d, i) => new TradeStageItem { instanceId = t.Id + ":b" + i, defId = d }).ToArray(),
            aLocked = t.ALocked, bLocked = t.BLocked,
        };

        static void Both(State st, Trade t, string json) { _ = st.Push(t.A, json); _ = st.Push(t.B, json); }
        static void PushState(State st, Trade t) => Both(st, t, UnityEngine.JsonUtility.ToJson(View(st, t)));
        static void PushId(State st, string to, string type, Trade t, string message = null) => _ = st.Push(to, MatchPaths.Typed(type, new TradeIdWire { id = t.Id, message = message }));

        static bool Owns(Account a, List<string> items) => items.GroupBy(d => d).All(g => g.Count() <= a.Pogs.GetValueOrDefault(g.Key));

        /// <summary>The caller's open (or, for accept/decline, invited) trade with this id, or null.</summary>
        static Trade Mine(State st, string id, string me, params string[] statuses)
            => st.Trades.TryGetValue(id, out var t) && (t.A == me || t.B == me) && statuses.Contains(t.Status) ? t : null;

        static IResult NotFound() => State.Json(new TradeIdWire { message = "that trade is no longer open" }, 404);

        public static void Map(WebApplication app)
        {
            app.MapPost("/trade/invite", async (HttpContext ctx, State st) =>
            {
                var toId = (await State.Body<TradeInviteBody>(ctx)).toId;
                var me = ctx.Account();
                lock (st.Gate)
                {
                    var to = st.Find(toId);
                    if (to == null || !st.Friends(me.Id, to.Id)) return State.Json(new TradeInviteResp { message = "you can only trade with friends" }, 403);
                    if (!st.Online(to)) return State.Json(new TradeInviteResp { message = to.Handle + " is offline" }, 409);
                    var t = new Trade { Id = Guid.NewGuid().ToString(), A = me.Id, B = to.Id };
                    st.Trades[t.Id] = t;
                    _ = st.Push(to.Id, MatchPaths.Typed("trade_invite", new TradeInviteWire { id = t.Id, fromId = me.Id, fromHandle = me.Handle }));
                    return State.Json(new TradeInviteResp { id = t.Id });
                }
            });

            app.MapPost("/trade/{id}/accept", (string id, HttpContext ctx, State st) =>
            {
                lock (st.Gate)
                {
                    var t = Mine(st, id, ctx.Account().Id, "invited");
                    if (t == null || t.B != ctx.Account().Id) return NotFound();
                    t.Status = "open";
                    PushId(st, t.A, "trade_start", t);
                    PushId(st, t.B, "trade_start", t);
                    PushState(st, t);
                    return State.Json(View(st, t));
                }
            });

            // Declining the invite or cancelling the trade ends it for both.
            foreach (var verb in new[] { "decline", "cancel" })
                app.MapPost("/trade/{id}/" + verb, (string id, HttpContext ctx, State st) =>
                {
                    lock (st.Gate)
                    {
                        var t = Mine(st, id, ctx.Account().Id, "invited", "open");
                        if (t == null) return NotFound();
                        t.Status = "cancelled";
                        st.Trades.Remove(t.Id);
                        PushId(st, t.A, "trade_cancelled", t);
                        PushId(st, t.B, "trade_cancelled", t);
                        return State.Json(View(st, t));
                    }
                });

            // The caller's whole stake (def ids, a copy each); any change unlocks both sides.
            app.MapPost("/trade/{id}/offer", async (string id, HttpContext ctx, State st) =>
            {
                var defIds = (await State.Body<TradeOfferBody>(ctx)).defIds ?? Array.Empty<string>();
                var me = ctx.Account();
                lock (st.Gate)
                {
                    var t = Mine(st, id, me.Id, "open");
                    if (t == null) return NotFound();
                    var items = defIds.ToList();
                    if (items.Count > MaxStake || !Owns(me, items))
                    {
                        PushId(st, me.Id, "trade_error", t, items.Count > MaxStake ? $"at most {MaxStake} pogs" : "you don't own those pogs");
                        return State.Json(View(st, t), 409);
                    }
                    if (t.A == me.Id) t.AItems = items; else t.BItems = items;
                    t.ALocked = t.BLocked = false;
                    PushState(st, t);
                    return State.Json(View(st, t));
                }
            });

            foreach (var (verb, locked) in new[] { ("lock", true), ("unlock", false) })
                app.MapPost("/trade/{id}/" + verb, (string id, HttpContext ctx, State st) =>
                {
                    var me = ctx.Account();
                    lock (st.Gate)
                    {
                        var t = Mine(st, id, me.Id, "open");
                        if (t == null) return NotFound();
                        if (t.A == me.Id) t.ALocked = locked; else t.BLocked = locked;
                        if (t.ALocked && t.BLocked) Complete(st, t);
                        else PushState(st, t);
                        return State.Json(View(st, t));
                    }
                });
        }

        /// <summary>Both locked: the stakes swap if each side still owns its own; else both unlock and hear why.</summary>
        static void Complete(State st, Trade t)
        {
            Account a = st.Find(t.A), b = st.Find(t.B);
            if (!Owns(a, t.AItems) || !Owns(b, t.BItems))
            {
                t.ALocked = t.BLocked = false;
                foreach (var (who, items) in new[] { (a, t.AItems), (b, t.BItems) })
                    if (!Owns(who, items)) PushId(st, who.Id, "trade_error", t, "a pog became unavailable");
                PushState(st, t);
                return;
            }
            State.MovePogs(a, b, t.AItems);
            State.MovePogs(b, a, t.BItems);
            t.Status = "done";
            st.Trades.Remove(t.Id);
            PushId(st, t.A, "trade_confirmed", t);
            PushId(st, t.B, "trade_confirmed", t);
        }
    }
}
