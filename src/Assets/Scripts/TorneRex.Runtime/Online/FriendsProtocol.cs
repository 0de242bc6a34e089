/*
 * Serializable data shapes for friends, direct messages, invites and match start, held in plain
 * public fields so Unity's serializer can read and write them. Resp classes hold response bodies,
 * many with error and message strings beside the data. Body classes hold request payloads. Wire
 * classes each carry a type string alongside their data.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace TorneRex.Sim
{
    /// <summary>
    /// unread is a count, while online is a flag for the friend's presence.
    /// </summary>
    [Serializable] public class FriendEntry { public string id, accountId, handle; public bool online; public int unread; }
    [Serializable] public class RequestEntry { public string id, accountId, handle; }
    [Serializable] public class InviteEntry { public string id, fromId, fromHandle, mode; }
    [Serializable] public class OppEntry { public string accountId, handle; public bool online; public string relation; }
    [Serializable] public class RecentOpponentsResp { public OppEntry[] opponents; }
    /// <summary>
    /// incoming and outgoing share RequestEntry, so both lists have the same fields.
    /// </summary>
    [Serializable] public class FriendsResp { public FriendEntry[] friends; public RequestEntry[] incoming, outgoing; public InviteEntry[] invites; }
    [Serializable] public class FriendActionResp { public string status, handle, id, error, message; }
    [Serializable] public class DmEntry { public string id, fromId, text, sentAt; public bool mine; }
    [Serializable] public class MessagesResp { public DmEntry[] messages; }

    [Serializable] public class FriendRequestBody { public string handle; }
    [Serializable] public class RespondBody { public bool accept; }
    [Serializable] public class SendMessageBody { public string toId, text; }
    [Serializable] public class InvisibleBody { public bool invisible; }
    [Serializable] public class BlockBody { public string accountId; }
    [Serializable] public class InviteReqBody { public string toId, mode; }
    /// <summary>
    /// error and message sit beside the match fields in the same object.
    /// </summary>
    [Serializable] public class MatchStartResp { public string matchId, role, mode, error, message; }
    [Serializable] public class FriendEventWire { public string type, id, fromId, fromHandle; }
    [Serializable] public class PresenceWire { public string type, accountId; public bool online; }
    [Serializable] public class DmWire { public string type, id, fromId, fromHandle, text; }
    [Serializable] public class InviteWire { public string type, id, fromId, fromHandle, mode, byHandle; }
    [Serializable] public class MatchStartWire { public string type, matchId, role, mode; }
}
