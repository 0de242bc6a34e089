using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Threading;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>Two new players against the stand-in: Ann on the client (MenuUI, typed commands), Bob through
    /// OnlineClient directly (the sign-in session is process-wide, so Bob's calls are made under his token).</summary>
    public class FriendsTests : EngineTest
    {
        string _annId, _annHandle, _bobHandle;

        public FriendsTests() => StartServer();

        /// <summary>A command, then frames until the refreshes it starts are in (one refresh landing after a later one would show stale data).</summary>
        static new void Do(string command) { DeviceConsole.Execute(command); Settle(); }
        static void Settle()
        {
            // Wall-clock time rather than frames, since the answers come from socket threads.
            var end = DateTime.UtcNow.AddMilliseconds(150);
            while (DateTime.UtcNow < end) { Engine.Frame(1f / 60f); Thread.Sleep(5); }
        }

        /// <summary>Clicks the button labelled <paramref name="label"/> in the dock row showing <paramref name="row"/>.</summary>
        static void ClickInRow(string row, string label)
        {
            // The parent of the first matching text that has a Button child. First throws if no
            // row shows that text.
            var r = UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Where(t => t.text.Contains(row)).Select(t => t.transform.parent)
                .First(p => Enumerable.Range(0, p.childCount).Any(i => p.GetChild(i).GetComponent<Button>() != null));
            r.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == label).onClick.Invoke();
        }

        /// <summary>The bottom bar's FRIENDS pod: clicking it toggles the dock; its badge ("" while hidden).</summary>
        static GameObject Pod => GameObject.Find("Pod_FRIENDS");
        static void ToggleDock() { Pod.GetComponent<Button>().onClick.Invoke(); Settle(); }
        /// <summary>
        /// "" while hidden, so a stale count in the hidden badge is never read.
        /// </summary>
        static string Badge() { var b = Pod.transform.Find("Badge"); return b.gameObject.activeSelf ? b.GetComponentInChildren<Text>().text : ""; }

        /// <summary>Ann registers on the client, picks her name and opens the dock; Bob registers and opens his social socket.</summary>
        void TwoPlayers()
        {
            Register("ann@x.com", "Ann");
            _annToken = AuthSession.AccessToken;
            // Bob has no name yet. SetUsername through his client names him and returns his handle
            // with its tag.
            _bobToken = SignUp("bob@x.com", null);
            BobClient();
            _bobHandle = Bob<UsernameResp>(k => _bob.SetUsername("Bob", k)).handle;
            // Ann's id and tagged handle come from /me, since the client never shows her id.
            var ann = JsonUtility.FromJson<MeResp>(Http(_annToken, HttpMethod.Get, "/me"));
            _annId = ann.accountId; _annHandle = ann.handle;
            BobSocial();
            ToggleDock();
            See("Add a friend by their Name#tag");
        }

        /// <summary>Bob asks, Ann sees the alert and OKs it in her dock.</summary>
        void BeFriends()
        {
            // A request to someone who hasn't asked stays PENDING.
            Assert.Equal("PENDING", Bob<FriendActionResp>(k => _bob.SendFriendRequest(_annHandle, k)).status);
            See(_bobHandle + " sent you a friend request");
            See("REQUESTS (1)");
            Do("click OK");
            See("FRIENDS (1/1)");
        }

        [Fact]
        public void AddFriend_AlertAndBadge_OkNo_Errors()
        {
            TwoPlayers();
            // "Name#1234" is the label of the add-friend field.
            Do("type Name#1234 = Nobody#99");
            See("no player with that name");
            Do("type Name#1234 = " + _annHandle);
            See("that's you!");
            // A lowercased handle is still found; the confirmation shows the handle as stored.
            Do("type Name#1234 = " + _bobHandle.ToLowerInvariant());
            See("request sent to " + _bobHandle);
            See("SENT (1)");
            Assert.Single(Bob<FriendsResp>(k => _bob.FetchFriends(k)).incoming);
            // Bob asking back makes them friends at once.
            Assert.Equal("ACCEPTED", Bob<FriendActionResp>(k => _bob.SendFriendRequest(_annHandle, k)).status);
            // Bob's return request accepted Ann's pending one.
            See("FRIENDS (1/1)");
            Do("type Name#1234 = " + _bobHandle);
            See("you're already friends");
            // REMOVE is on the friend's panel, opened by CHAT.
            Do("click CHAT"); Do("click REMOVE");
            See("FRIENDS (0/0)");

            // A request while the dock is closed lights the pod's badge; NO declines, OK accepts.
            ToggleDock();
            // The dock is closed here, so the request lights the pod's badge instead.
            Bob<FriendActionResp>(k => _bob.SendFriendRequest(_annHandle, k));
            Until(() => Badge() == "1", "no badge on the FRIENDS pod");
            ToggleDock();
            Do("click NO");
            // Each pass asks the server again, so this waits until the decline has actually
            // landed.
            Until(() => Badge() == "" && Bob<FriendsResp>(k => _bob.FetchFriends(k)).outgoing.Length == 0, "NO didn't decline");
            BeFriends();
            Assert.Equal(_annHandle, Bob<FriendsResp>(k => _bob.FetchFriends(k)).friends.Single().handle);
        }

        [Fact]
        public void Dock_OnlineDots_Invisible_Remove_Block()
        {
            TwoPlayers();
            BeFriends();
            // ● marks Bob online; while invisible he shows as ○.
            See("● " + _bobHandle);
            Assert.True(Bob<bool>(k => _bob.SetInvisible(true, k)));
            See("○ " + _bobHandle);
            Bob<bool>(k => _bob.SetInvisible(false, k));
            See("● " + _bobHandle);

            Do("click CHAT"); Do("click REMOVE");
            See("FRIENDS (0/0)");
            Assert.Empty(Bob<FriendsResp>(k => _bob.FetchFriends(k)).friends);
            Do("type Name#1234 = " + _bobHandle);
            See("SENT (1)");
            Do("click X");
            Until(() => !Screen().Contains("SENT (1)"), "X didn't withdraw the request");
            Assert.Empty(Bob<FriendsResp>(k => _bob.FetchFriends(k)).incoming);

            BeFriends();
            Do("click CHAT"); Do("click BLOCK");
            See("FRIENDS (0/0)");
            // After the block, Bob's request fails with BLOCKED and his messages are refused.
            Assert.Equal("BLOCKED", Bob<FriendActionResp>(k => _bob.SendFriendRequest(_annHandle, k)).error);
            Assert.False(Bob<bool>(k => _bob.SendDirectMessage(_annId, "hi", k)));
        }

        [Fact]
        public void Chat_BothWays_UnreadWhileClosed_EarlierMessagesLoad()
        {
            TwoPlayers();
            BeFriends();
            string got = null;
            // Subscribed before any message, so Ann's reply can't be missed.
            _bob.DirectMessageReceived += (from, handle, text) => got = text;
            Assert.True(Bob<bool>(k => _bob.SendDirectMessage(_annId, "first from bob", k)));
            // "(1)" is the unread count beside his name; the pod's badge carries it too.
            See(_bobHandle + "  (1)");
            Assert.Equal("1", Badge());
            Do("click CHAT");
            See("first from bob");
            Until(() => !Screen().Contains("(1)") && Badge() == "", "opening the chat didn't clear the unread count");
            Do("type message = hello bob");
            Until(() => got == "hello bob", "Bob never got Ann's message");
            Bob<bool>(k => _bob.SendDirectMessage(_annId, "second from bob", k));
            See("second from bob");
            // The history runs in send order, with both directions interleaved.
            Assert.Equal(new[] { "first from bob", "hello bob", "second from bob" },
                Bob<MessagesResp>(k => _bob.FetchMessages(_annId, k)).messages.Select(m => m.text));
        }

        [Fact]
        public void Challenge_Decline_Accept_Offline_ThenRecentOpponentAdd()
        {
            TwoPlayers();
            BeFriends();
            string declinedBy = null; string[] started = null;
            _bob.MatchInviteDeclined += by => declinedBy = by;
            // Handlers go in before the first invite is sent.
            _bob.MatchStarting += (id, role, mode) => started = new[] { id, role, mode };

            Assert.Equal("SENT", Bob<FriendActionResp>(k => _bob.SendInvite(_annId, "CASUAL", k)).status);
            See(_bobHandle + " invites you to a match. Accept?");
            Do("click DECLINE");
            Until(() => declinedBy == _annHandle, "Bob wasn't told of the decline");

            // Ann challenges Bob, who turns invisible before she picks the kind.
            Do("click CHALLENGE");
            // He turns invisible after CHALLENGE, so the kind picker was opened while he was
            // online. The invite is still refused as offline.
            Bob<bool>(k => _bob.SetInvisible(true, k));
            See("○ " + _bobHandle);
            Do("click CASUAL MATCH");
            See(_bobHandle + " is offline");
            Bob<bool>(k => _bob.SetInvisible(false, k));

            Bob<FriendActionResp>(k => _bob.SendInvite(_annId, "STAKES", k));
            See("challenges you to a WAGER match");
            Do("click ACCEPT");
            Until(() => started != null, "no match_start for Bob");
            // Bob, as the inviter, plays A. STAKES is what Ann's screen calls WAGER.
            Assert.Equal(new[] { "A", "STAKES" }, started.Skip(1));
            // Ann's client is the one holding the same match as role B.
            Until(() => UnityEngine.Object.FindObjectsByType<OnlineClient>(FindObjectsSortMode.None).Any(c => c.MatchId == started[0] && c.Role == "B"), "Ann never joined the match");
            See("ROUND 1");
            // Escape opens the pause menu, where LEAVE & FORFEIT is.
            Do("key escape");
            Do("click LEAVE & FORFEIT");
            See("[PLAY");

            // The match made them recent opponents: no longer friends, the dock offers ADD.
            var link = Bob<FriendsResp>(k => _bob.FetchFriends(k)).friends.Single().id;
            // RemoveFriend's callback takes no result, so it is wrapped to report true.
            Bob<bool>(k => _bob.RemoveFriend(link, () => k(true)));
            See("RECENT OPPONENTS");
            ClickInRow(_bobHandle, "ADD");
            See("request sent to " + _bobHandle);
            Assert.Single(Bob<FriendsResp>(k => _bob.FetchFriends(k)).incoming);
        }

        [Fact]
        public void Refusals_DuplicateRequest_StrangerMessageAndInvite_SpentInvite()
        {
            TwoPlayers();
            Bob<FriendActionResp>(k => _bob.SendFriendRequest(_annHandle, k));
            // A repeat while one is pending is an error (PENDING), not a status.
            Assert.Equal("PENDING", Bob<FriendActionResp>(k => _bob.SendFriendRequest(_annHandle, k)).error);
            // A name without its tag is INVALID.
            Assert.Equal("INVALID", Bob<FriendActionResp>(k => _bob.SendFriendRequest("Ann", k)).error);
            Assert.False(Bob<bool>(k => _bob.SendDirectMessage(_annId, "hi", k)));
            Assert.Equal("NOT_FRIENDS", Bob<FriendActionResp>(k => _bob.SendInvite(_annId, "CASUAL", k)).error);
            See("REQUESTS (1)");
            Do("click OK");
            var invite = Bob<FriendActionResp>(k => _bob.SendInvite(_annId, "CASUAL", k)).id;
            See("invites you to a match");
            Do("click DECLINE");
            // A declined invite is gone: accepting it gives NOTFOUND.
            Assert.Equal("NOTFOUND", Bob<MatchStartResp>(k => _bob.AcceptInvite(invite, k)).error);
        }
    }
}
