// Server stand-in: friends — requests by Name#tag, the friends list with presence and unread counts, removing and
// blocking, direct messages, match invites (accepting one creates the match, MatchRecord.cs) and recent opponents.
// Pushes friend_request, friend_update, presence, dm, invite, invite_declined, invite_cancelled and match_start to
// the accounts they concern. Refusals the screens name ride HTTP 200 with error/message, as in Account.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorneRex.Sim;
using UnityEngine;

namespace TorneRex.Server
{
    public sealed class FriendLink { public string Id, From, To; public bool Accepted; }
    public sealed class DirectMessage { public string Id, From, To, Text, SentAt; public bool Read; }
    public sealed class MatchInvite { public string Id, From, To, Mode; }

    public sealed partial class State
    {
        public readonly List<FriendLink> FriendLinks = new List<FriendLink>();
        public readonly HashSet<(string by, string whom)> Blocks = new HashSet<(string, string)>();
        public readonly List<DirectMessage> DirectMessages = new List<DirectMessage>();
        public readonly Dictionary<string, MatchInvite> Invites = new Dictionary<string, MatchInvite>();

        public FriendLink Link(string a, string b) => FriendLinks.FirstOrDefault(l => (l.From == a && l.To == b) || (l.From == b && l.To == a));
        public bool Friends(string a, string b) => Link(a, b)?.Accepted == true;
        public bool Blocked(string a, string b) => Blocks.Contains((a, b)) || Blocks.Contains((b, a));

        /// <summary>The account named Name#tag (name case aside), or null.</summary>
        public Account FindByHandle(string name, int tag)
            => Accounts.Values.FirstOrDefault(a => a.Discriminator == tag && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public static class Friends
    {
        static void Push(State st, string accountId, object wire) => _ = st.Push(accountId, JsonUtility.ToJson(wire));

        static string Other(FriendLink l, string me) => l.From == me ? l.To : l.From;

        /// <summary>Drops the open invites between a and b, telling each invitee it's gone.</summary>
        static void CancelInvites(State st, string a, string b)
        {
            foreach (var inv in st.Invites.Values.Where(i => (i.From == a && i.To == b) || (i.From == b && i.To == a)).ToList())
            {
                st.Invites.Remove(inv.Id);
                Push(st, inv.To, new InviteWire { type = "invite_cancelled", id = inv.Id, fromId = inv.From });
            }
        }

        public static void Map(WebApplication app)
        {
            var state = app.Services.GetRequiredService<State>();
            // Presence: each friend hears when an account comes online, goes offline or turns invisible.
            state.PresenceChanged += a =>
            {
                lock (state.Gate)
                {
                    var wire = new PresenceWire { type = "presence", accountId = a.Id, online = state.Online(a) };
                    foreach (var l in state.FriendLinks.Where(l => l.Accepted && (l.From == a.Id || l.To == a.Id)).ToList())
                        Push(state, Other(l, a.Id), wire);
                }
            };

            app.MapGet("/friends", (HttpContext ctx, State st) =>
            {
                var me = ctx.Account().Id;
                lock (st.Gate)
                {
                    RequestEntry Req(FriendLink l, string who) => new RequestEntry { id = l.Id, accountId = who, handle = st.Find(who)?.Handle };
                    return State.Json(new FriendsResp
                    {
                        friends = st.FriendLinks.Where(l => l.Accepted && (l.From == me || l.To == me)).Select(l =>
                        {
                            var o = st.Find(Other(l, me));
                            return new FriendEntry
                            {
                                id = l.Id, accountId = o.Id, handle = o.Handle, online = st.Online(o),
                                unread = st.DirectMessages.Count(m => m.From == o.Id && m.To == me && !m.Read),
                            };
                        }).ToArray(),
                        incoming = st.FriendLinks.Where(l => !l.Accepted && l.To == me).Select(l => Req(l, l.From)).ToArray(),
                        outgoing = st.FriendLinks.Where(l => !l.Accepted && l.From == me).Select(l => Req(l, l.To)).ToArray(),
                        invites = st.Invites.Values.Where(i => i.To == me)
                            .Select(i => new InviteEntry { id = i.Id, fromId = i.From, fromHandle = st.Find(i.From)?.Handle, mode = i.Mode }).ToArray(),
                    });
                }
            });

            // A request to someone who already asked you makes you friends at once (status ACCEPTED).
            app.MapPost("/friends/request", async (HttpContext ctx, State st) =>
            {
                var handle = ((await State.Body<FriendRequestBody>(ctx)).handle ?? "").Trim();
                var me = ctx.Account();
                int hash = handle.LastIndexOf('#');
                if (hash < 1 || !int.TryParse(handle.Substring(hash + 1), out var tag))
                    return State.Json(new FriendActionResp { error = "INVALID", message = "enter a name like Gusrim#7" });
                lock (st.Gate)
                {
                    var other = st.FindByHandle(handle.Substring(0, hash), tag);
                    if (other == null) return State.Json(new FriendActionResp { error = "NOTFOUND", message = "no player with that name" });
                    if (other == me) return State.Json(new FriendActionResp { error = "SELF", message = "that's you!" });
                    if (st.Blocked(me.Id, other.Id)) return State.Json(new FriendActionResp { error = "BLOCKED", message = "can't add — blocked" });
                    var link = st.Link(me.Id, other.Id);
                    if (link != null && link.Accepted) return State.Json(new FriendActionResp { error = "ALREADY", message = "you're already friends" });
                    if (link != null && link.From == me.Id) return State.Json(new FriendActionResp { error = "PENDING", message = "request already sent" });
                    if (link != null)
                    {
                        link.Accepted = true;
                        Push(st, other.Id, new FriendEventWire { type = "friend_update", id = link.Id, fromId = me.Id, fromHandle = me.Handle });
                        return State.Json(new FriendActionResp { status = "ACCEPTED", handle = other.Handle, id = link.Id });
                    }
                    link = new FriendLink { Id = Guid.NewGuid().ToString(), From = me.Id, To = other.Id };
                    st.FriendLinks.Add(link);
                    Push(st, other.Id, new FriendEventWire { type = "friend_request", id = link.Id, fromId = me.Id, fromHandle = me.Handle });
                    return State.Json(new FriendActionResp { status = "PENDING", handle = other.Handle, id = link.Id });
                }
            });

            app.MapPost("/friends/{id}/respond", async (string id, HttpContext ctx, State st) =>
            {
                var accept = (await State.Body<RespondBody>(ctx)).accept;
                var me = ctx.Account();
                lock (st.Gate)
                {
                    var link = st.FriendLinks.FirstOrDefault(l => l.Id == id && l.To == me.Id && !l.Accepted);
                    if (link == null) return State.Json(new FriendActionResp { error = "NOTFOUND", message = "no such request" }, 404);
                    if (accept) link.Accepted = true; else st.FriendLinks.Remove(link);
                    Push(st, link.From, new FriendEventWire { type = "friend_update", id = link.Id, fromId = me.Id, fromHandle = me.Handle });
                    return State.Json(new FriendActionResp { status = accept ? "ACCEPTED" : "DECLINED", handle = st.Find(link.From)?.Handle, id = link.Id });
                }
            });

            // Removes a friend, or withdraws/refuses a pending request.
            app.MapDelete("/friends/{id}", (string id, HttpContext ctx, State st) =>
            {
                var me = ctx.Account();
                lock (st.Gate)
                {
                    var link = st.FriendLinks.FirstOrDefault(l => l.Id == id && (l.From == me.Id || l.To == me.Id));
                    if (link == null) return State.Json(new FriendActionResp { error = "NOTFOUND", message = "no such friend" }, 404);
                    st.FriendLinks.Remove(link);
                    var other = Other(link, me.Id);
                    CancelInvites(st, me.Id, other);
                    Push(st, other, new FriendEventWire { type = "friend_update", id = link.Id, fromId = me.Id, fromHandle = me.Handle });
                    return State.Json(new FriendActionResp { status = "REMOVED", handle = st.Find(other)?.Handle, id = link.Id });
                }
            });

            // Blocking ends the friendship (or request) and refuses the other's requests, messages and invites.
            app.MapPost("/friends/block", async (HttpContext ctx, State st) =>
            {
                var otherId = (await State.Body<BlockBody>(ctx)).accountId;
                var me = ctx.Account();
                lock (st.Gate)
                {
                    var other = st.Find(otherId);
                    if (other == null || other == me) return State.Json(new FriendActionResp { error = "NOTFOUND", message = "no such player" }, 404);
                    st.Blocks.Add((me.Id, other.Id));
                    var link = st.Link(me.Id, other.Id);
                    if (link != null) st.FriendLinks.Remove(link);
                    CancelInvites(st, me.Id, other.Id);
                    Push(st, other.Id, new FriendEventWire { type = "friend_update", id = link?.Id, fromId = me.Id, fromHandle = me.Handle });
                    return State.Json(new FriendActionResp { status = "BLOCKED", handle = other.Handle });
                }
            });

            // The conversation, oldest first (the last 50); reading it marks the other's messages read.
            app.MapGet("/messages/{id}", (string id, HttpContext ctx, State st) =>
            {
                var me = ctx.Account().Id;
                lock (st.Gate)
                {
                    var thread = st.DirectMessages.Where(m => (m.From == me && m.To == id) || (m.From == id && m.To == me)).ToList();
                    foreach (var m in thread) if (m.To == me) m.Read = true;
                    return State.Json(new MessagesResp
                    {
                        messages = thread.Skip(Math.Max(0, thread.Count - 50))
                            .Select(m => new DmEntry { id = m.Id, fromId = m.From, text = m.Text, sentAt = m.SentAt, mine = m.From == me }).ToArray(),
                    });
                }
            });

            app.MapPost("/messages", async (HttpContext ctx, State st) =>
            {
                var b = await State.Body<SendMessageBody>(ctx);
                var text = (b.text ?? "").Trim();
                var me = ctx.Account();
                lock (st.Gate)
                {
                    if (text.Length == 0) return State.Json(new FriendActionResp { error = "EMPTY", message = "nothing to send" }, 400);
                    if (st.Blocked(me.Id, b.toId)) return State.Json(new FriendActionResp { error = "BLOCKED", message = "can't message — blocked" }, 403);
                    if (!st.Friends(me.Id, b.toId)) return State.Json(new FriendActionResp { error = "NOT_FRIENDS", message = "you can only message friends" }, 403);
                    var m = new DirectMessage { Id = Guid.NewGuid().ToString(), From = me.Id, To = b.toId, Text = text, SentAt = DateTime.UtcNow.ToString("o") };
                    st.DirectMessages.Add(m);
                    Push(st, m.To, new DmWire { type = "dm", id = m.Id, fromId = me.Id, fromHandle = me.Handle, text = text });
                    return State.Json(new DmEntry { id = m.Id, fromId = me.Id, text = text, sentAt = m.SentAt, mine = true });
                }
            });

            app.MapPost("/invites", async (HttpContext ctx, State st) =>
            {
                var b = await State.Body<InviteReqBody>(ctx);
                var me = ctx.Account();
                lock (st.Gate)
                {
                    var to = st.Find(b.toId);
                    if (to == null || !st.Friends(me.Id, to.Id)) return State.Json(new FriendActionResp { error = "NOT_FRIENDS", message = "you can only invite friends" });
                    if (!st.Online(to)) return State.Json(new FriendActionResp { error = "OFFLINE", handle = to.Handle, message = to.Handle + " is offline" });
                    var inv = new MatchInvite { Id = Guid.NewGuid().ToString(), From = me.Id, To = to.Id, Mode = b.mode == "STAKES" ? "STAKES" : "CASUAL" };
                    st.Invites[inv.Id] = inv;
                    Push(st, to.Id, new InviteWire { type = "invite", id = inv.Id, fromId = me.Id, fromHandle = me.Handle, mode = inv.Mode });
                    return State.Json(new FriendActionResp { status = "SENT", handle = to.Handle, id = inv.Id });
                }
            });

            // Accepting creates the match: the inviter plays A (told by match_start), the invitee B (told in the answer).
            app.MapPost("/invites/{id}/accept", (string id, HttpContext ctx, State st) =>
            {
                var me = ctx.Account();
                lock (st.Gate)
                {
                    if (!st.Invites.TryGetValue(id, out var inv) || inv.To != me.Id || st.Find(inv.From) is not Account from)
                        return State.Json(new MatchStartResp { error = "NOTFOUND", message = "that invite is no longer open" }, 404);
                    st.Invites.Remove(id);
                    var match = st.CreateMatch(from, me, inv.Mode);
                    Push(st, from.Id, new MatchStartWire { type = "match_start", matchId = match.Id, role = "A", mode = match.Mode });
                    return State.Json(new MatchStartResp { matchId = match.Id, role = "B", mode = match.Mode });
                }
            });

            app.MapPost("/invites/{id}/decline", (string id, HttpContext ctx, State st) =>
            {
                var me = ctx.Account();
                lock (st.Gate)
                {
                    if (!st.Invites.TryGetValue(id, out var inv) || inv.To != me.Id)
                        return State.Json(new FriendActionResp { error = "NOTFOUND", message = "that invite is no longer open" }, 404);
                    st.Invites.Remove(id);
                    Push(st, inv.From, new InviteWire { type = "invite_declined", id = inv.Id, fromId = me.Id, fromHandle = me.Handle, mode = inv.Mode, byHandle = me.Handle });
                    return State.Json(new FriendActionResp { status = "DECLINED", id = inv.Id });
                }
            });

            app.MapGet("/recent-opponents", (HttpContext ctx, State st) =>
            {
                var me = ctx.Account().Id;
                lock (st.Gate)
                    return State.Json(new RecentOpponentsResp
                    {
                        opponents = st.RecentOpponents(me).Select(st.Find).Where(o => o != null).Select(o =>
                        {
                            var link = st.Link(me, o.Id);
                            return new OppEntry
                            {
                                accountId = o.Id, handle = o.Handle, online = st.Online(o),
                                relation = st.Blocked(me, o.Id) ? "BLOCKED" : link == null ? "NONE" : link.Accepted ? "FRIEND" : "PENDING",
                            };
                        }).ToArray(),
                    });
            });
        }
    }
}
