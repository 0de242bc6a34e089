/*
 * Builds the menu's friends panel and the features around it. The panel shows match invites,
 * incoming requests, friends, sent requests and recent opponents from the cached friends data.
 * Each row button starts a coroutine that calls the menu client and then awaits
 * RefreshFriendsState. The same part also runs the direct-message window for the friend whose
 * account id is held in _chatFriendId, the fullscreen and invisible toggles, and the red count
 * badge. Pog snapshot render textures are cached per pog id and shared by trade tiles and row
 * thumbnails until OnDestroy releases them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.Networking;
using System;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        // ---------------- FRIENDS tab ----------------
        void BuildFriendsUI()
        {
            // Without a content container there is nothing to rebuild, so the friends data is not
            // read at all.
            if (_friendsContent == null) return;
            // Walking from the last child down keeps the remaining child indices stable while each
            // one is handed to Destroy.
            for (int i = _friendsContent.childCount - 1; i >= 0; i--)
                Destroy(_friendsContent.GetChild(i).gameObject);
            // d is null until friends data exists. Every section falls back to an empty array, so
            // a null payload renders only the FRIENDS (0/0) header, the empty-list hint and any
            // recent opponents.
            var d = _friendsData;
            var dim = new Color(0.7f, 0.72f, 0.78f);

            // --- Invited to a match ---
            var invites = d?.invites ?? System.Array.Empty<InviteEntry>();
            // Optional sections like this one are skipped entirely when empty, and their header
            // carries the count.
            if (invites.Length > 0)
            {
                UIKit.SectionHeader(_friendsContent, $"MATCH INVITES ({invites.Length})");
                foreach (var iv in invites)
                {
                    var r = Row(_friendsContent, 50f);
                    // Only invites whose mode is exactly "STAKES" get the yellow wager tag after
                    // the truncated handle.
                    string wager = iv.mode == "STAKES" ? "  <color=#f2d933>(WAGER)</color>" : "";
                    RowLabel(r, Trunc(iv.fromHandle, 17) + wager, Color.white);
                    // Each foreach iteration has its own iv, so every JOIN and NO button acts on
                    // the id of its own invite.
                    RowButton(r, "JOIN", 64f,
                        () => StartCoroutine(DoAcceptInvite(iv.id)));
                    RowButton(r, "NO", 48f,
                        () => StartCoroutine(DoDeclineInvite(iv.id)));
                }
            }
            // --- Incoming requests ---
            var incoming = d?.incoming ?? System.Array.Empty<RequestEntry>();
            if (incoming.Length > 0)
            {
                UIKit.SectionHeader(_friendsContent, $"REQUESTS ({incoming.Length})");
                foreach (var q in incoming)
                {
                    var r = Row(_friendsContent, 50f);
                    RowLabel(r, Trunc(q.handle, 17), Color.white);
                    // Accepting and refusing both go through DoRespond, and only the accept flag
                    // differs.
                    RowButton(r, "OK", 52f, () => StartCoroutine(DoRespond(q.id, true)));
                    RowButton(r, "NO", 48f, () => StartCoroutine(DoRespond(q.id, false)));
                }
            }

            var friends = d?.friends ?? System.Array.Empty<FriendEntry>();
            // The header shows online over total, so three friends with two online reads "FRIENDS
            // (2/3)".
            UIKit.SectionHeader(_friendsContent,
                $"FRIENDS ({friends.Count(x => x.online)}/{friends.Length})");
            if (friends.Length == 0)
                UIKit.Label(_friendsContent, "No friends yet — add someone by their Name#tag above.",
                    16, dim, TextAnchor.MiddleCenter);

            foreach (var f in friends)
            {
                var r = Row(_friendsContent, 50f);
                // A green filled dot marks an online friend and a grey hollow one marks an offline
                // friend.
                string dot = f.online ? "<color=#3ad36a>●</color>" : "<color=#6b7280>○</color>";
                // The yellow unread count is appended only when it is above zero.
                string unread = f.unread > 0 ? $"  <color=#f2d933>({f.unread})</color>" : "";
                // Handles here are truncated to 10 where other rows use 17, which leaves room for
                // up to three buttons.
                RowLabel(r, $"{dot} {Trunc(f.handle, 10)}{unread}", f.online ? Color.white : dim);
                // CHALLENGE and TRADE appear only for online friends, while CHAT is always
                // offered.
                if (f.online)
                    RowButton(r, "CHALLENGE", 96f, () => ShowInviteSend(f.accountId, f.handle));
                RowButton(r, "CHAT", 52f, () => OpenChat(f.accountId, f.handle));
                if (f.online)
                    RowButton(r, "TRADE", 56f, () => StartCoroutine(DoTradeInvite(f.accountId, f.handle)));
            }

            var outgoing = d?.outgoing ?? System.Array.Empty<RequestEntry>();
            if (outgoing.Length > 0)
            {
                UIKit.SectionHeader(_friendsContent, $"SENT ({outgoing.Length})");
                foreach (var q in outgoing)
                {
                    var r = Row(_friendsContent, 46f);
                    RowLabel(r, Trunc(q.handle, 17) + " <color=#9aa0aa>(pending)</color>", dim);
                    // Cancelling a sent request reuses DoRemoveFriend with the request's id.
                    RowButton(r, "X", 44f, () => StartCoroutine(DoRemoveFriend(q.id)));
                }
            }

            // --- Recent opponents not already friends ---
            var strangers = (_recentOpps?.opponents ?? System.Array.Empty<OppEntry>())
                .Where(o => o.relation == "NONE").ToArray();
            // Only opponents whose relation is "NONE" survive the filter above, so existing
            // friends and pending requests are not offered again.
            if (strangers.Length > 0)
            {
                UIKit.SectionHeader(_friendsContent, "RECENT OPPONENTS");
                foreach (var o in strangers)
                {
                    var r = Row(_friendsContent, 50f);
                    string dot = o.online ? "<color=#3ad36a>●</color> " : "";
                    RowLabel(r, dot + Trunc(o.handle, 17), o.online ? Color.white : dim);
                    RowButton(r, "ADD", 64f, () => StartCoroutine(DoAddByHandle(o.handle)));
                }
            }
        }

        IEnumerator DoAddByHandle(string handle)
        {
            // This path needs an existing client and does not call EnsureMenuClient, so it
            // silently does nothing before the client is created.
            if (_menuClient == null || string.IsNullOrEmpty(handle)) yield break;
            FriendActionResp r = null;
            yield return _menuClient.SendFriendRequest(handle, x => r = x);
            // A null reply gives "couldn't send". With no error, an ACCEPTED status gives "now
            // friends" and any other status gives "request sent". The error "ALREADY" gets its own
            // text, and any other error shows the server message or the fallback.
            if (_friendStatus != null)
                _friendStatus.text = r == null ? "couldn't send"
                    : (string.IsNullOrEmpty(r.error)
                        ? (r.status == "ACCEPTED" ? "you're now friends with " + handle + "!"
                            : "request sent to " + handle)
                        : (r.error == "ALREADY" ? "already friends" : r.message ?? "couldn't send"));
            // The refresh runs whether or not the request succeeded.
            yield return RefreshFriendsState();
        }

        IEnumerator DoAddFriend()
        {
            // A missing input field reads as empty, and surrounding whitespace is trimmed before
            // the empty check.
            string handle = (_friendAddField != null ? _friendAddField.text : "").Trim();
            if (handle.Length == 0)
            {
                if (_friendStatus != null) _friendStatus.text = "enter a Name#tag";
                yield break;
            }
            // The client is created if needed before the request, unlike the row-button
            // coroutines, which give up when it is null.
            EnsureMenuClient();
            if (_friendStatus != null) _friendStatus.text = "sending…";
            FriendActionResp r = null;
            yield return _menuClient.SendFriendRequest(handle, x => r = x);
            // A null reply is treated as a transport failure, distinct from a server error code.
            if (r == null) { if (_friendStatus != null) _friendStatus.text = "request failed"; yield break; }
            if (!string.IsNullOrEmpty(r.error))
            {
                // Known error codes map to fixed texts. Unknown codes fall back to the server
                // message, or "couldn't send" when that is empty.
                if (_friendStatus != null)
                    _friendStatus.text = r.error switch
                    {
                        "NOTFOUND" => "no player with that name",
                        "SELF" => "that's you!",
                        "ALREADY" => "you're already friends",
                        "PENDING" => "request already sent",
                        "BLOCKED" => "can't add — blocked",
                        "INVALID" => "enter a name like Gusrim#7",
                        _ => string.IsNullOrEmpty(r.message) ? "couldn't send" : r.message
                    };
                yield break;
            }
            // The confirmation uses r.handle from the reply rather than the typed text.
            if (_friendStatus != null)
                _friendStatus.text = r.status == "ACCEPTED"
                    ? "you're now friends with " + r.handle + "!"
                    : "request sent to " + r.handle;
            // The field is cleared only on success, so a rejected name stays in place for
            // correction.
            if (_friendAddField != null) _friendAddField.text = "";
            yield return RefreshFriendsState();
        }

        IEnumerator DoRespond(string id, bool accept)
        {
            if (_menuClient == null) yield break;
            // No result callback is passed, so failures go unreported and the list is simply
            // refreshed.
            yield return _menuClient.RespondFriend(id, accept, null);
            yield return RefreshFriendsState();
        }

        IEnumerator DoRemoveFriend(string id)
        {
            if (_menuClient == null) yield break;
            // id is a friend or request entry id, not an account id.
            yield return _menuClient.RemoveFriend(id, null);
            yield return RefreshFriendsState();
        }

        IEnumerator DoDeclineInvite(string id)
        {
            if (_menuClient == null) yield break;
            yield return _menuClient.DeclineInvite(id, null);
            yield return RefreshFriendsState();
        }

        // ---------------- DMs ----------------
        void OpenChat(string friendId, string handle)
        {
            // _chatFriendId is the shared "open chat" state read by LoadMessages, SendDmNow and
            // the remove and block actions.
            _chatFriendId = friendId;
            _chatFriendHandle = handle;
            if (_chatTitle != null) _chatTitle.text = handle;
            BumpUnread(friendId, true);
            RefreshDock();
            StartCoroutine(LoadMessages());
        }

        void CloseChatWindow()
        {
            // An empty id means no chat is open; LoadMessages and SendDmNow return early on it.
            _chatFriendId = "";
            RefreshDock();
        }

        void RemoveChatFriend()
        {
            // The friend entry is looked up by account id because DoRemoveFriend needs the entry's
            // own id. The window closes even when no entry matches.
            var f = _friendsData?.friends?.FirstOrDefault(x => x.accountId == _chatFriendId);
            if (f != null) StartCoroutine(DoRemoveFriend(f.id));
            CloseChatWindow();
        }

        void BlockChatFriend()
        {
            // The friends refresh runs only from the block callback, while the window closes
            // immediately without waiting for the block call.
            string acctId = _chatFriendId;
            if (!string.IsNullOrEmpty(acctId) && _menuClient != null)
                StartCoroutine(_menuClient.BlockUser(acctId, () => StartCoroutine(RefreshFriendsState())));
            CloseChatWindow();
        }

        IEnumerator LoadMessages()
        {
            if (_menuClient == null || string.IsNullOrEmpty(_chatFriendId)) yield break;
            MessagesResp m = null;
            // m stays null if the fetch never calls back with data, and BuildChatUI then shows an
            // empty history.
            yield return _menuClient.FetchMessages(_chatFriendId, r => m = r);
            BuildChatUI(m);
            yield return RefreshFriendsState();  // refreshes unread badges
        }

        void BuildChatUI(MessagesResp m)
        {
            if (_dmContent == null) return;
            for (int i = _dmContent.childCount - 1; i >= 0; i--)
                Destroy(_dmContent.GetChild(i).gameObject);
            // Messages are added in the order received, and each bubble is right-aligned in a warm
            // yellow when mine is set.
            if (m?.messages != null)
                foreach (var msg in m.messages)
                    AddDmBubble(msg.text, msg.mine);
            ScrollDmToBottom();
        }

        void AddDmBubble(string text, bool mine)
        {
            if (_dmContent == null) return;
            var t = UIKit.Label(_dmContent, text ?? "", 22,
                mine ? new Color(0.96f, 0.88f, 0.55f) : Color.white,
                mine ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
            // Row count estimates wrapping at 52 characters and takes the larger of that and the
            // explicit line count. A 120-character line gives ceil(120/52) = 3 rows, so 3*28+8 =
            // 92 px. Empty text still gets one row, 36 px.
            int lines = Mathf.CeilToInt(Mathf.Max(1, (text ?? "").Length) / 52f);
            int hardLines = (text ?? "").Split('\n').Length;
            int rows = Mathf.Max(lines, hardLines);
            t.GetComponent<LayoutElement>().preferredHeight = rows * 28 + 8;
        }

        void ScrollDmToBottom()
        {
            if (_dmScroll == null) return;
            // Layout is forced first so the new bubbles' heights count. A normalized vertical
            // position of 0 is the bottom of the scroll view.
            Canvas.ForceUpdateCanvases();
            _dmScroll.verticalNormalizedPosition = 0f;
        }

        void SendDmNow()
        {
            string text = (_dmInput != null ? _dmInput.text : "").Trim();
            // Nothing is sent for blank text, when no chat is open, or when no client exists.
            if (text.Length == 0 || string.IsNullOrEmpty(_chatFriendId) || _menuClient == null) return;
            if (_dmInput != null) _dmInput.text = "";
            // Optimistic local bubble
            AddDmBubble(text, true);
            ScrollDmToBottom();
            // On failure the optimistic bubble stays, and a "(not sent)" bubble is appended after
            // it as the marker.
            StartCoroutine(_menuClient.SendDirectMessage(_chatFriendId, text,
                ok => { if (!ok) { Debug.LogWarning("[TorneRex][Menu] DM send failed"); AddDmBubble("(not sent)", true); ScrollDmToBottom(); } }));
            // keep focus for quick successive messages
            if (_dmInput != null) _dmInput.ActivateInputField();
        }

        // ---------------- Fullscreen toggle ----------------
        void ToggleFullscreen()
        {
            bool toFull = !UnityEngine.Screen.fullScreen;
            if (toFull)
            {
                var res = UnityEngine.Screen.currentResolution;
                // Fullscreen takes the monitor's current resolution, while leaving fullscreen
                // always returns to a fixed 1280x720 window.
                UnityEngine.Screen.SetResolution(res.width, res.height, FullScreenMode.FullScreenWindow);
            }
            else
            {
                UnityEngine.Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            }
            // Update label
            if (_fullscreenBtn != null)
            {
                var t = _fullscreenBtn.GetComponentInChildren<Text>();
                // The label follows the requested state, whereas UpdateFullscreenLabel reads the
                // screen's actual state.
                if (t != null) t.text = toFull ? "FULLSCREEN: ON" : "FULLSCREEN: OFF";
            }
        }

        void UpdateFullscreenLabel()
        {
            if (_fullscreenBtn == null) return;
            var t = _fullscreenBtn.GetComponentInChildren<Text>();
            if (t != null) t.text = UnityEngine.Screen.fullScreen ? "FULLSCREEN: ON" : "FULLSCREEN: OFF";
        }

        // ---------------- Invis toggle ----------------
        void ToggleInvisible()
        {
            // The flag and label flip at once. The callback flips both back if the server reports
            // failure, so the checkbox matches the server again.
            _invisible = !_invisible;
            UpdateInvisibleLabel();
            EnsureMenuClient();
            // The client is ensured before use, so the toggle works even before any friends
            // request has been made.
            StartCoroutine(_menuClient.SetInvisible(_invisible,
                ok => { if (!ok) { _invisible = !_invisible; UpdateInvisibleLabel(); } }));
        }

        void UpdateInvisibleLabel()
        {
            var t = _invisBtn != null ? _invisBtn.GetComponentInChildren<Text>() : null;
            if (t != null) t.text = (_invisible ? "[x]" : "[  ]") + "  Invisible (appear offline)";
        }

        // ---------------- Friends badge ----------------
        void UpdateFriendsBadge()
        {
            // The total is incoming requests plus match invites plus each friend's unread count,
            // with negatives clamped to zero. For example, 2 requests, 1 invite and unread counts
            // of 3 and 5 give 11.
            int count = 0;
            if (_friendsData != null)
            {
                if (_friendsData.incoming != null) count += _friendsData.incoming.Length;
                if (_friendsData.invites != null) count += _friendsData.invites.Length;
                if (_friendsData.friends != null)
                    foreach (var f in _friendsData.friends)
                        count += Mathf.Max(0, f.unread);
            }
            // Counts above 99 display as "99".
            string txt = count > 99 ? "99" : count.ToString();
            // Both badge pairs show the same count and hide together when it is zero.
            if (_friendsBadge != null) _friendsBadge.SetActive(count > 0);
            if (_friendsBadgeText != null) _friendsBadgeText.text = txt;
            if (_bbFriendsBadge != null) _bbFriendsBadge.SetActive(count > 0);
            if (_bbFriendsBadgeText != null) _bbFriendsBadgeText.text = txt;
        }

        (GameObject go, Text txt) MakeBadge(Transform parent, Vector2 anchoredPos, float size)
        {
            var go = new GameObject("Badge", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // Pivot and anchors sit at the parent's top-right corner, so a negative anchoredPos
            // like (-12,-12) moves the badge inward.
            rt.pivot = new Vector2(1, 1);
            rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.sprite = UISkin.RoundedFrame(22, 3); img.type = Image.Type.Sliced;
            img.color = new Color(0.85f, 0.2f, 0.25f);
            // Raycasts are off on the image and label so clicks fall through to the button
            // underneath.
            img.raycastTarget = false;
            // The font is 55% of the badge size, so a 36 px badge uses round(19.8) = 20.
            var t = UIKit.Label(go.transform, "", Mathf.RoundToInt(size * 0.55f), Color.white, TextAnchor.MiddleCenter);
            UIKit.Stretch((RectTransform)t.transform);
            t.raycastTarget = false;
            // The badge starts hidden until UpdateFriendsBadge finds a positive count.
            go.SetActive(false);
            return (go, t);
        }

        void AddBadge(Button nav)
        {
            if (nav == null) return;
            var (go, txt) = MakeBadge(nav.transform, new Vector2(-12, -12), 36f);
            // Only the _friendsBadge pair is set here; another call would replace these references
            // while the older badge stays in its button.
            _friendsBadge = go; _friendsBadgeText = txt;
        }

        string DefName(string id)
        {
            // The raw id is returned when the catalog or the matching def is missing.
            var d = _catalogData?.defs?.FirstOrDefault(x => x.id == id);
            return d != null ? d.displayName : id;
        }

        // ---------------- small UI shared helpers ----------------

        void ClearChildren(RectTransform t)
        {
            if (t == null) return;
            for (int i = t.childCount - 1; i >= 0; i--)
                Destroy(t.GetChild(i).gameObject);
        }

        Text AnchoredLabel(Transform p, string text, int size, Color c, Vector2 aMin, Vector2 aMax,
                           Vector2 offMin, Vector2 offMax, TextAnchor anchor = TextAnchor.UpperLeft)
        {
            var t = UIKit.Label(p, text, size, c, anchor);
            var rt = t.rectTransform;
            rt.anchorMin = aMin; rt.anchorMax = aMax;
            // The pivot is centered, and the offsets are pixel insets from the anchor rectangle,
            // as in SubRect.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = offMin; rt.offsetMax = offMax;
            return t;
        }

        RectTransform SubRect(Transform p, Vector2 aMin, Vector2 aMax, Vector2 offMin, Vector2 offMax)
        {
            var go = new GameObject("Sub", typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(p, false);
            r.anchorMin = aMin; r.anchorMax = aMax;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = offMin; r.offsetMax = offMax;
            return r;
        }

        // one render texture per pog id, shared by every tile and row that shows it.
        // Created once, reused, released on destroy.
        RenderTexture CachedPogRT(PogDefData d)
        {
            // A cached entry is reused only if it is not null, so a texture destroyed elsewhere is
            // recreated.
            if (_pogRT.TryGetValue(d.id, out var rt) && rt != null) return rt;
            rt = PogStudio.NewRT(220);
            // The texture is stored before the async art request, so later callers share it even
            // while the art is still loading.
            _pogRT[d.id] = rt;
            // snapshot immediately, without front art
            RenderTileSnapshot(d, null, rt);
            // art loads async: re-render once its cached texture
            // is ready, without ever blanking the tile
            if (!string.IsNullOrEmpty(d.frontArtHash) && _artCache != null)
            {
                // The key and texture are captured so the callback redraws only when the cache
                // still maps this id to this exact texture. A replaced or cleared entry is never
                // drawn into.
                string key = d.id;
                RenderTexture target = rt;
                _artCache.GetTexture(d.frontArtHash, tex =>
                {
                    if (target != null && _pogRT.TryGetValue(key, out var cur) && cur == target)
                        RenderTileSnapshot(d, tex, target);
                });
            }
            return rt;
        }

        /// <param name="owned">false = tile is shown dimmed</param>
        UIKit.Tile MakeTradeTile(Transform grid, PogDefData d, Action onClick, bool owned = true,
                                 bool selected = false, string badge = null)
        {
            var tile = UIKit.MakeTile(grid, onClick);
            tile.Key = d.id;
            tile.SetLabel(d.displayName);
            // An unparsable or missing face colour falls back to grey. Unowned tiles scale it to
            // 30%, so (1, 0.5, 0) becomes (0.3, 0.15, 0).
            if (!ColorUtility.TryParseHtmlString(d.faceUpColor ?? "", out var c)) c = Color.gray;
            tile.SetArt(null, owned ? c : new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f));
            tile.SetRenderTexture(CachedPogRT(d));
            if (tile.Render3D != null)
                tile.Render3D.color = owned ? Color.white : new Color(0.42f, 0.42f, 0.48f, 0.9f);
            tile.SetDim(!owned);
            tile.SetSelected(selected);
            // The rarity frame is applied only to tiles that are not selected.
            if (!selected) ApplyRarityFrame(tile, d.rarity, owned, false);
            if (!string.IsNullOrEmpty(badge)) TileBadge(tile, badge);
            return tile;
        }

        /// <summary>corner pill badge on a tile</summary>
        void TileBadge(UIKit.Tile t, string text)
        {
            if (t?.Go == null) return;
            var go = new GameObject("Badge", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(t.Go.transform, false);
            // The pill spans 4% to 62% of the tile's width along its top band, from 78% to 98.5%
            // of its height, with zero offsets.
            rt.anchorMin = new Vector2(0.04f, 0.78f);
            rt.anchorMax = new Vector2(0.62f, 0.985f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.sprite = UISkin.RoundedFrame(22, 3); img.type = Image.Type.Sliced;
            img.color = new Color(0.05f, 0.05f, 0.08f, 0.88f);
            img.raycastTarget = false;
            var label = UIKit.Label(go.transform, text, 16, new Color(1f, 0.92f, 0.5f), TextAnchor.MiddleCenter);
            UIKit.Stretch(label.rectTransform);
            label.raycastTarget = false;
            label.font = UIKit.FontBold;
        }

        // thumbnail of the pog's cached snapshot
        void AddRowThumb(Transform row, PogDefData d, float size = 46f)
        {
            var go = new GameObject("Thumb", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(row, false);
            var le = go.AddComponent<LayoutElement>();
            // A fixed preferred size and zero flexible width keep the row layout from stretching
            // the thumbnail.
            le.preferredWidth = size; le.preferredHeight = size; le.flexibleWidth = 0;
            var img = go.GetComponent<RawImage>(); img.raycastTarget = false; img.color = Color.white;
            img.texture = CachedPogRT(d);
        }

        void OnDestroy()
        {
            // Every cached texture is released and destroyed, and the map is cleared so no stale
            // entries remain.
            foreach (var rt in _pogRT.Values)
                if (rt != null) { rt.Release(); Destroy(rt); }
            _pogRT.Clear();
        }
    }
}
