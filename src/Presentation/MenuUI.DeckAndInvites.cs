/*
 * Runs the menu's spinning hero pog and drag-rotated inspect pog each frame, the deck editor, the
 * wager eligibility check, match invite prompts in both directions, and the menu client's social
 * event wiring. The deck lives in memory as a list of pog ids, where a repeated id means extra
 * copies, plus a list of slammer ids. Each pog add or remove rebuilds the whole deck UI from those
 * lists and the owned-count maps, and only SaveDeckNow sends them to the server. Network steps are
 * coroutines: each yields on a menu client call whose callback writes into a field or local, then
 * reads it after the yield. WireSocial must run before invite, DM or trade events can reach these
 * handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorneRex.Data;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        /// <summary>
        /// The render texture is created once and bound to the hero image. The def is picked once
        /// and kept. Its art arrives asynchronously into _heroTex, so until then Configure is
        /// passed whatever _heroTex holds, null at first.
        /// </summary>
        private void TickHero()
        {
            if (_studio == null || _catalog == null || _heroImg == null)
                return;
            if (_heroRT == null)
            {
                _heroRT = PogStudio.NewRT(768);
                _heroImg.texture = _heroRT;
            }
            if (_heroDef == null)
            {
                foreach (var kv in _catalog.Defs)
                {
                    _heroDef = kv.Value;
                    break; // first def, any order — it's just a turntable pog
                }
                // With an empty catalog _heroDef stays null, so the selection is retried on the
                // next tick.
                if (_heroDef == null) return;
                string hash = _catalog.ArtHash(_heroDef.id);
                if (!string.IsNullOrEmpty(hash) && _artCache != null)
                    _artCache.GetTexture(hash, t => _heroTex = t);
            }
            // Pre-multiplying applies the yaw about world up. At 22 degrees per second, a frame at
            // 60 fps adds about 0.37 degrees.
            _heroRot = Quaternion.AngleAxis(Time.deltaTime * 22f, Vector3.up) * _heroRot;
            _studio.Configure(_heroDef, _heroTex);
            _studio.Render(_heroRT, _heroRot);
        }

        /// <summary>Drag-to-rotate on the inspect pog (left mouse button).</summary>
        private void TickInspect()
        {
            // Mouse.current is null when no mouse device is present, and then only the render
            // runs.
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null && mouse.leftButton.isPressed)
            {
                Vector2 d = mouse.delta.ReadValue();
                // Deltas under 0.01 px squared are ignored. Each pixel turns 0.4 degrees, so a 50
                // px horizontal drag yaws 20 degrees. The y delta is negated before pitching about
                // world right.
                if (d.sqrMagnitude > 0.0001f)
                    _inspectRot = Quaternion.AngleAxis(d.x * 0.4f, Vector3.up)
                                  * Quaternion.AngleAxis(-d.y * 0.4f, Vector3.right)
                                  * _inspectRot;
            }
            // Renders every frame, not only while dragging.
            if (_studio != null && _inspectRT != null)
                _studio.Render(_inspectRT, _inspectRot);
        }

        /// <summary>
        /// Clears the search without firing its change event. "loading…" is one of the placeholder
        /// texts that BuildDeckUI replaces with the usage hint.
        /// </summary>
        private void OpenDeck()
        {
            if (!AuthSession.LoggedIn) { Show(Screen.Login); return; }
            EnsureMenuClient();
            _deckSearchText = "";
            if (_deckSearch != null) _deckSearch.SetTextWithoutNotify("");
            _deckStatus.text = "loading…";
            StartCoroutine(LoadDeckThen());
        }

        /// <summary>
        /// The yields run strictly in order: catalog, then owned collection, then deck, so
        /// BuildDeckUI sees all three. Either fetch's error only sets the status text, and the
        /// build still runs with whatever the fields already held.
        /// </summary>
        private IEnumerator LoadDeckThen()
        {
            yield return LoadCatalog();
            yield return _menuClient.FetchCollection(ApplyCollection, e => _deckStatus.text = e);
            yield return _menuClient.FetchDeck(d =>
            {
                _deck = new List<string>(d.pogIds ?? Array.Empty<string>());
                // A max of zero or less from the server falls back to 20 pogs and 4 slammers.
                _deckMax = d.maxSize > 0 ? d.maxSize : 20;
                _deckSlammers = new List<string>(d.slammerIds ?? Array.Empty<string>());
                _deckSlammerMax = d.maxSlammers > 0 ? d.maxSlammers : 4;
            }, e => _deckStatus.text = e);
            BuildDeckUI();
        }

        private void BuildDeckUI()
        {
            // Clear both grids and recycle ALL cached tile RTs (main grid
            // and strip tiles) before rebuilding from the clean pool.
            ReleaseTileRTs();
            _deckSlammerTiles.Clear();
            // The cast gives the array a common RectTransform element type with the strip.
            // Children are destroyed from the last index down.
            foreach (var g in new[] { (RectTransform)_deckGrid, _deckSlammerStrip })
                if (g != null)
                    for (int i = g.childCount - 1; i >= 0; i--)
                        UnityEngine.Object.Destroy(g.GetChild(i).gameObject);

            // Deck pogs — distinct entries in the top grid, with a copy-count badge.
            foreach (var def in new List<string>(_deck).Distinct())
            {
                var d = _catalogData?.defs?.FirstOrDefault(x => x.id == def);
                if (d == null) continue;
                MakeDeckPogTile(_deckGrid, d, DeckCount(def));
            }

            // Slammers the player owns go in the strip.
            var slammers = (_catalogData?.slammers ?? Array.Empty<SlammerDefData>())
                .Where(s => _ownedSlammers.TryGetValue(s.id, out int c) && c > 0).ToList();
            foreach (var s in slammers)
                MakeSlammerTile(_deckSlammerStrip, s, selectable: true);

            BuildDeckCollection();

            // ownedN counts distinct owned defs. When it is above zero, only an empty, "No pogs…"
            // or "loading…" status is replaced by the hint; any other message, such as a fetch
            // error, stays.
            int ownedN = (_catalogData?.defs ?? Array.Empty<PogDefData>())
                .Count(d => _owned.TryGetValue(d.id, out int c) && c > 0);
            _deckStatus.text = ownedN == 0 ? "No pogs yet — open packs in the SHOP"
                : (string.IsNullOrEmpty(_deckStatus.text) || _deckStatus.text.StartsWith("No pogs") || _deckStatus.text == "loading…")
                    ? "tap a pog to add it · tap a deck pog to remove · SAVE when done" : _deckStatus.text;
            UpdateDeckCount();
        }

        /// <summary>
        /// Lists owned pogs that match the current search text. When nothing renders, the empty
        /// message depends on whether a search is active.
        /// </summary>
        private void BuildDeckCollection()
        {
            if (_deckCollContent == null) return;
            ClearChildren(_deckCollContent);
            if (_catalogData?.defs == null) return;
            int rendered = RenderTilesBySet(_deckCollContent, _deckSearchText,
                d => _owned.TryGetValue(d.id, out int c) && c > 0, MakeDeckCollTile, false);
            if (rendered == 0)
                UIKit.Label(_deckCollContent, string.IsNullOrEmpty(_deckSearchText)
                        ? "No pogs yet — open packs in the SHOP"
                        : "No pogs match \"" + _deckSearchText + "\".",
                    15, new Color(0.7f, 0.72f, 0.78f), TextAnchor.MiddleCenter);
        }

        /// <summary>One owned pog in the collection: tap to add to the deck. Once
        /// every owned copy is in the deck it dims.</summary>
        private void MakeDeckCollTile(Transform grid, PogDefData d)
        {
            // A missing id reads as 0 owned. Example: owning 3 with 1 in the deck gives left 2 and
            // the label "Name  ·  2/3". Owning 2 with 2 in the deck gives left 0, a grey "in deck"
            // label and a dimmed tile, though a tap still reaches AddToDeck, which rejects it.
            _owned.TryGetValue(d.id, out int owned);
            int inDeck = DeckCount(d.id);
            int left = owned - inDeck;
            bool full = left <= 0;
            var tile = UIKit.MakeTile(grid, () => AddToDeck(d.id));
            tile.Key = d.id;
            tile.SetLabel(full ? $"<color=#7f8590>{d.displayName}  ·  in deck</color>" : $"{d.displayName}  ·  {left}/{owned}");
            var mat = !string.IsNullOrEmpty(d.faceUpColor) && ColorUtility.TryParseHtmlString(d.faceUpColor, out var c) ? c : Color.gray;
            tile.SetArt(null, mat);
            // Takes its texture from CachedPogRT, unlike deck tiles, which get a fresh tracked RT
            // from AttachPogRender.
            tile.SetRenderTexture(CachedPogRT(d));
            if (tile.Render3D != null)
                tile.Render3D.color = full ? new Color(0.34f, 0.34f, 0.4f, 1f) : Color.white;
            tile.SetCount(left);
            tile.SetDim(full);
            ApplyRarityFrame(tile, d.rarity, owned: !full, withLabel: true);
        }

        /// <summary>A pog currently IN the deck: shows the actual pog, tap to remove —
        /// what you see here is exactly what you'll carry into the match.</summary>
        private void MakeDeckPogTile(Transform grid, PogDefData d, int count)
        {
            var tile = UIKit.MakeTile(grid, () => RemoveFromDeck(d.id));
            // The "deck:" prefix keeps these keys distinct from collection tiles, whose key is the
            // bare id.
            tile.Key = "deck:" + d.id;
            tile.SetLabel($"{d.displayName}  ×{count}");
            tile.SetCount(count);
            tile.SetSelected(true);
            AttachPogRender(tile, d);
        }

        /// <summary>Shared live-pog wiring for tiles that show one at rest: mat
        /// fallback on the image, a small tracked RT for the blank render, then an
        /// async swap to the art snapshot.</summary>
        private void AttachPogRender(UIKit.Tile tile, PogDefData d)
        {
            var mat = !string.IsNullOrEmpty(d.faceUpColor) && ColorUtility.TryParseHtmlString(d.faceUpColor, out var c) ? c : Color.gray;
            tile.SetArt(null, mat);
            // Each tile gets its own 220 px texture, recorded in _tileRTs so the next
            // ReleaseTileRTs in BuildDeckUI frees it.
            var rt = PogStudio.NewRT(220);
            _tileRTs.Add(rt);
            tile.SetRenderTexture(rt);
            if (tile.Render3D != null) tile.Render3D.color = Color.white;
            // A blank-face render shows straight away, and the art render replaces it if the
            // texture arrives.
            RenderTileSnapshot(d, null, rt);
            if (!string.IsNullOrEmpty(d.frontArtHash) && _artCache != null)
            {
                // Copies are captured so the callback can check whether a rebuild destroyed or
                // rekeyed the tile before the art arrived.
                var cap = tile; var key = tile.Key; var crt = rt;
                _artCache.GetTexture(d.frontArtHash, tex =>
                {
                    if (cap.Go != null && cap.Key == key && crt != null) // not recycled meanwhile
                        RenderTileSnapshot(d, tex, crt);
                });
            }
        }

        /// <summary>
        /// Ownership is checked before capacity. Example: owning 2 with 2 already in the deck gives
        /// "you only own 2 of that" even when the deck is full. On success the status is cleared so
        /// the rebuild shows the hint.
        /// </summary>
        private void AddToDeck(string def)
        {
            _owned.TryGetValue(def, out int owned);
            if (DeckCount(def) >= owned) { _deckStatus.text = $"you only own {owned} of that"; return; }
            if (_deck.Count >= _deckMax) { _deckStatus.text = $"deck is full ({_deckMax})"; return; }
            _deck.Add(def);
            _deckStatus.text = "";
            BuildDeckUI();
        }

        private void RemoveFromDeck(string def)
        {
            // List.Remove drops only the first match, so each tap removes one copy. An id not in
            // the list changes nothing.
            if (_deck.Remove(def)) { _deckStatus.text = ""; BuildDeckUI(); }
        }

        private void ToggleDeckSlammer(string id, UIKit.Tile tile)
        {
            // Toggling a slammer updates the tapped tile directly instead of rebuilding. The max
            // is checked only when adding, so deselecting always works.
            if (_deckSlammers.Contains(id)) { _deckSlammers.Remove(id); tile.SetSelected(false); _deckStatus.text = ""; }
            else if (_deckSlammers.Count >= _deckSlammerMax) { _deckStatus.text = $"max {_deckSlammerMax} slammers"; return; }
            else { _deckSlammers.Add(id); tile.SetSelected(true); _deckStatus.text = ""; }
            UpdateDeckCount();
        }

        private void UpdateDeckCount()
        {
            // The null-conditional counts show 0 when a list is null.
            if (_deckCount != null) _deckCount.text = $"Pogs {_deck?.Count ?? 0}/{_deckMax}    ·    Slammers {_deckSlammers?.Count ?? 0}/{_deckSlammerMax}";
        }

        /// <summary>
        /// Sends copies of the current lists. The callbacks only set the status and play a sound;
        /// local state is left as it was.
        /// </summary>
        private void SaveDeckNow()
        {
            if (_menuClient == null) return;
            _deckStatus.text = "saving…";
            StartCoroutine(_menuClient.SaveDeck(_deck.ToArray(), _deckSlammers.ToArray(),
                _ => { _deckStatus.text = "saved ✓"; AudioKit.Success(); },
                e => { _deckStatus.text = "save failed"; AudioKit.Error(); }));
        }

        private void OpenRedeem()
        {
            if (_pRedeem == null) return;
            // Clears the input and status left over from a previous use before showing the panel.
            _redeemInput.text = "";
            _redeemStatus.text = "";
            _pRedeem.SetActive(true);
        }

        private void OpenWagerConfirm()
        {
            if (!AuthSession.LoggedIn) { Show(Screen.Login); return; }
            EnsureMenuClient();
            if (_pWager == null) return;
            _wagerBody.text =
                "Every pog you FIELD each round is a real pog at stake: you keep the ones you flip, your opponent keeps the ones they flip. Quitting or timing out forfeits your remaining staked pogs to them.";
            _wagerStatus.text = "checking your collection…";
            // The confirm button stays disabled until LoadWagerEligibility has counted the
            // collection.
            if (_wagerGoBtn != null) _wagerGoBtn.interactable = false;
            _pWager.SetActive(true);
            StartCoroutine(LoadWagerEligibility());
        }

        private IEnumerator LoadWagerEligibility()
        {
            // Sums the counts of all collection entries, so 2 copies of one pog plus 1 of another
            // gives 3. An error message takes priority over the eligibility text. If no items were
            // counted, owned stays 0 and the button stays disabled.
            int owned = 0;
            string error = null;
            yield return _menuClient.FetchCollection(c =>
            {
                if (c?.items != null) foreach (var e in c.items) owned += e.count;
            }, e => error = e);
            bool eligible = owned >= 1;
            if (_wagerStatus != null)
                _wagerStatus.text = error ?? (eligible
                    ? $"You own {owned} pog{(owned == 1 ? "" : "s")} — what you field each round is what's at risk."
                    : "You need at least 1 pog to wager. Win casual matches or open packs first.");
            if (_wagerGoBtn != null) _wagerGoBtn.interactable = eligible;
        }

        // ------------------------------------------------------------------ Match invites

        private void OnMatchStarting(string matchId, string role, string mode)
        {
            EnterInviteMatch(matchId, role, mode);
        }

        private void OnInviteDeclined(string byHandle)
        {
            if (_friendStatus != null) _friendStatus.text = $"{byHandle} declined your invite";
        }

        private void OnInviteReceived(string inviteId, string fromHandle, string mode)
        {
            // Invites arriving during a match, in practice or without a prompt panel are dropped
            // here, neither accepted nor declined.
            if (_client != null || _practice || _pInvite == null) return; // already in a match
            _invitePromptId = inviteId;
            _inviteText.text = mode == "STAKES"
                ? $"{fromHandle} challenges you to a WAGER match — the pogs you field are at stake. Accept?"
                : $"{fromHandle} invites you to a match. Accept?";
            _pInvite.SetActive(true);
            AudioKit.Notify();
        }

        private void AcceptInvitePrompt()
        {
            if (string.IsNullOrEmpty(_invitePromptId)) { if (_pInvite != null) _pInvite.SetActive(false); return; }
            // The pending id is cleared before the coroutine starts, so a second tap falls into
            // the empty-id branch above instead of accepting twice.
            string id = _invitePromptId; _invitePromptId = "";
            if (_pInvite != null) _pInvite.SetActive(false);
            StartCoroutine(DoAcceptInvite(id));
        }

        private IEnumerator DoAcceptInvite(string id)
        {
            EnsureMenuClient();
            MatchStartResp r = null;
            yield return _menuClient.AcceptInvite(id, resp => r = resp);
            // No response, an error code or a missing match id all count as failure. The server's
            // message is shown if present, otherwise a generic one.
            if (r == null || !string.IsNullOrEmpty(r.error) || string.IsNullOrEmpty(r.matchId))
            {
                if (_friendStatus != null) _friendStatus.text = r?.message ?? "couldn't join the match";
                yield break;
            }
            EnterInviteMatch(r.matchId, r.role, r.mode);
        }

        private void DeclineInvitePrompt()
        {
            // A decline goes out only for a pending prompt and has no callback. The prompt is
            // cleared and hidden in every case.
            if (!string.IsNullOrEmpty(_invitePromptId) && _menuClient != null)
                StartCoroutine(_menuClient.DeclineInvite(_invitePromptId, null));
            _invitePromptId = "";
            if (_pInvite != null) _pInvite.SetActive(false);
        }

        // ------------------------------------------------------------------ Friends UI

        private void ShowInviteSend(string toId, string handle)
        {
            // Keeps the target for SendInviteChosen, which runs after the player picks a mode.
            _inviteSendTo = toId; _inviteSendHandle = handle;
            if (_inviteSendText != null) _inviteSendText.text = $"Challenge {handle} to a:";
            if (_pInviteSend != null) _pInviteSend.SetActive(true);
        }

        private void SendInviteChosen(string mode)
        {
            // Reads the target before hiding the panel. With no target set, nothing is sent.
            string toId = _inviteSendTo, handle = _inviteSendHandle;
            if (_pInviteSend != null) _pInviteSend.SetActive(false);
            if (string.IsNullOrEmpty(toId)) return;
            StartCoroutine(DoSendInvite(toId, handle, mode));
        }

        private IEnumerator DoSendInvite(string toId, string handle, string mode)
        {
            EnsureMenuClient();
            if (_friendStatus != null) _friendStatus.text = "sending invite…";
            FriendActionResp r = null;
            yield return _menuClient.SendInvite(toId, mode, x => r = x);
            // The outcome is shown only if the status label exists.
            if (_friendStatus == null) yield break;
            if (r != null && string.IsNullOrEmpty(r.error))
                _friendStatus.text = $"invite sent to {handle} — waiting for them to accept…";
            else
                _friendStatus.text = r?.error switch
                {
                    "OFFLINE" => $"{handle} is offline",
                    "BUSY" => "finish your current match first",
                    "THEY_BUSY" => $"{handle} is in a match",
                    "INSUFFICIENT_POGS" => "you need at least 1 pog to wager",
                    "NOT_FRIENDS" => "you can only invite friends",
                    _ => r?.message ?? "couldn't send invite",
                };
        }

        // ------------------------------------------------------------------ Social

        private void WireSocial()
        {
            // Removing each handler before adding it makes repeated calls leave exactly one
            // subscription per event.
            EnsureMenuClient();
            _menuClient.SocialChanged -= OnSocialChanged;
            _menuClient.SocialChanged += OnSocialChanged;
            _menuClient.DirectMessageReceived -= OnDmReceived;
            _menuClient.DirectMessageReceived += OnDmReceived;
            _menuClient.FriendRequestReceived -= OnFriendRequestAlert;
            _menuClient.FriendRequestReceived += OnFriendRequestAlert;
            _menuClient.MatchInviteReceived -= OnInviteReceived;
            _menuClient.MatchInviteReceived += OnInviteReceived;
            _menuClient.MatchInviteDeclined -= OnInviteDeclined;
            _menuClient.MatchInviteDeclined += OnInviteDeclined;
            _menuClient.MatchStarting -= OnMatchStarting;
            _menuClient.MatchStarting += OnMatchStarting;
            _menuClient.TradeInviteReceived -= OnTradeInvite;
            _menuClient.TradeInviteReceived += OnTradeInvite;
            _menuClient.TradeStarting -= OnTradeStarting;
            _menuClient.TradeStarting += OnTradeStarting;
            _menuClient.TradeStateUpdated -= OnTradeState;
            _menuClient.TradeStateUpdated += OnTradeState;
            _menuClient.TradeConfirmed -= OnTradeConfirmed;
            _menuClient.TradeConfirmed += OnTradeConfirmed;
            _menuClient.TradeEnded -= OnTradeEnded;
            _menuClient.TradeEnded += OnTradeEnded;
            _menuClient.TradeError -= OnTradeErrorMsg;
            _menuClient.TradeError += OnTradeErrorMsg;
            _menuClient.ListingSold -= OnListingSold;
            _menuClient.ListingSold += OnListingSold;
            // Handlers are attached before the social channel is ensured, so events raised once it
            // is up have a handler.
            _menuClient.EnsureSocialChannel();
            StartCoroutine(RefreshFriendsState());
        }

        private void OnSocialChanged()
        {
            // StartCoroutine fails on an inactive behaviour, so the refresh is skipped while the
            // menu is disabled.
            if (isActiveAndEnabled) StartCoroutine(RefreshFriendsState());
        }

        private IEnumerator RefreshFriendsState()
        {
            // Friends are fetched before recent opponents, and the dock is redrawn only after both
            // calls return.
            if (_menuClient == null || !AuthSession.LoggedIn) yield break;
            yield return _menuClient.FetchFriends(f => _friendsData = f);
            yield return _menuClient.FetchRecentOpponents(r => _recentOpps = r);
            RefreshDock();
        }

        /// <summary>
        /// Example with max 17: a 21-character handle becomes its first 16 characters plus "…", 17
        /// characters in all. Null, empty or short strings come back unchanged.
        /// </summary>
        private static string Trunc(string s, int max = 17) => !string.IsNullOrEmpty(s) && s.Length > max ? s.Substring(0, max - 1) + "…" : s;

        private void OnDmReceived(string fromId, string fromHandle, string text)
        {
            // When the sender's chat is open, the bubble is added directly and messages are
            // fetched with a no-op callback. Otherwise the sender's unread count is raised.
            if (_chatWindow != null && _chatWindow.activeSelf && _chatFriendId == fromId)
            {
                AddDmBubble(text, mine: false);
                ScrollDmToBottom();
                StartCoroutine(_menuClient.FetchMessages(_chatFriendId, _ => { }));
            }
            else
            {
                BumpUnread(fromId, clear: false);
                AudioKit.Notify();
            }
        }

        /// <summary>
        /// Clearing sets the count to 0. Bumping clamps a negative count to 0 before adding 1, so
        /// -2 becomes 1. Only the first friend with a matching id changes, and the list is rebuilt
        /// only while the dock is open.
        /// </summary>
        private void BumpUnread(string friendId, bool clear)
        {
            if (_friendsData?.friends != null)
                foreach (var f in _friendsData.friends)
                    if (f.accountId == friendId) { f.unread = clear ? 0 : Mathf.Max(0, f.unread) + 1; break; }
            UpdateFriendsBadge();
            if (_dockOpen) BuildFriendsUI();
        }

        private void OnFriendRequestAlert(string fromHandle)
        {
            // Only shows a notice and plays a sound; the request itself is left as received.
            if (_friendStatus != null) _friendStatus.text = $"{fromHandle} sent you a friend request";
            AudioKit.Notify();
        }
    }
}
