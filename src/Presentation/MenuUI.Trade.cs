/*
 * Drives the trade side of the menu: drafting a market listing, running a live one-to-one trade,
 * reacting to listing-sold pushes and building the bottom bar. The create-listing screen keeps two
 * drafts: _offerDraft holds (defId, price) tuples and _wantDraft holds def ids, each capped at 10.
 * Every tap edits a draft and then rebuilds the whole screen. A direct trade goes invite, then
 * accept, then OnTradeStarting opening the window, then repeated state messages that
 * RenderTradeState draws. StageAdd and StageRemove send the full staged list to the server. A
 * confirm, an end or a cancel runs CloseTradeWindow, and a completed trade then reloads the
 * collection and, on the market screen, the market.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
    #region create-listing
        // Filtered to pogs you own a copy of; tapping a tile adds it to your offer (with a price)
        // or your wishlist depending on the tab you're on.
        void BuildCreateListingUI()
        {
            // Always rebuilt from scratch; each handler below edits a draft and calls this again,
            // so the screen is redrawn from the drafts after every change.
            ClearChildren(_clContent);
            if (_catalogData?.defs == null) { _clStatus.text = "no catalog"; return; }
            // The 10-item caps shown here are enforced in the tap handlers, not in this method.
            _clStatus.text = $"Offering {_offerDraft.Count}/10    ·    Wishlist {_wantDraft.Count}/10";
            Color dim = new Color(.70f, .72f, .78f);
            // Tab 0 shows the offer side; any other value shows the wishlist.
            if (_clTab == 0)
            {
                UIKit.SectionHeader(_clContent, $"YOUR OFFER  ({_offerDraft.Count}/10)");
                if (_offerDraft.Count == 0)
                    UIKit.Label(_clContent, "Tap a pog below to offer it, then use − / + to set its price.", 16, dim, TextAnchor.MiddleCenter);
                else
                    UIKit.Label(_clContent, "− / + sets the price = how many wishlist pogs a buyer pays for that pog.", 15, dim, TextAnchor.MiddleCenter);
                for (int i = 0; i < _offerDraft.Count; i++)
                {
                    // Copy of the index for the button lambdas; it stays correct because every
                    // removal rebuilds the rows with fresh indices.
                    int idx = i;
                    var entry = _offerDraft[i];
                    // A def missing from the catalog still gets a row, only without a thumbnail.
                    var def = _catalogData.defs.FirstOrDefault(x => x.id == entry.defId);
                    var row = Row(_clContent, 56);
                    if (def != null) AddRowThumb(row, def, 46);
                    // Pluralised by price: 1 gives "1 wishlist pog", 3 gives "3 wishlist pogs".
                    RowLabel(row, $"{DefName(entry.defId)}  →  costs <color=#f2d933>{entry.price} wishlist pog{(entry.price == 1 ? "" : "s")}</color>", Color.white);
                    RowButton(row, "−", 46, () =>
                    {
                        // Entries are value tuples, so a new tuple must be written back into the
                        // list; changing cur alone would leave the draft untouched.
                        var cur = _offerDraft[idx];
                        // Price floor is 1; at 1 the tap does nothing and no rebuild happens.
                        if (cur.price > 1) { _offerDraft[idx] = (cur.defId, cur.price - 1); BuildCreateListingUI(); }
                    });
                    RowButton(row, "+", 46, () =>
                    {
                        var cur = _offerDraft[idx];
                        // Price ceiling is 99, checked the same way as the floor.
                        if (cur.price < 99) { _offerDraft[idx] = (cur.defId, cur.price + 1); BuildCreateListingUI(); }
                    });
                    RowButton(row, "X", 44, () => { _offerDraft.RemoveAt(idx); BuildCreateListingUI(); });
                }
                UIKit.SectionHeader(_clContent, "ADD FROM YOUR COLLECTION — tap to offer");
                // Ids already offered are hidden from the grid, so each owned pog can appear in
                // the offer at most once.
                var offeredSet = new HashSet<string>(_offerDraft.Select(o => o.defId));
                // A return of 0 means no tile was drawn, which triggers the empty-state message
                // below.
                if (RenderTilesBySet(_clContent, _clSearchText,
                    d => _owned.TryGetValue(d.id, out int ownedN) && ownedN > 0 && !offeredSet.Contains(d.id),
                    (grid, d) =>
                    {
                        MakeTradeTile(grid, d, () =>
                        {
                            // New offers start at price 1; once 10 are offered, further taps are
                            // ignored.
                            if (_offerDraft.Count < 10) { _offerDraft.Add((d.id, 1)); BuildCreateListingUI(); }
                        }, true, false, null).SetCount(_owned[d.id]);
                    }, false) == 0)
                {
                    // Without search text this message assumes every owned pog is already offered;
                    // with search text it echoes the query.
                    UIKit.Label(_clContent, string.IsNullOrEmpty(_clSearchText) ? "All your pogs are already offered." : $"No owned pogs match \"{_clSearchText}\".", 15, dim, TextAnchor.MiddleCenter);
                }
            }
            else
            {
                UIKit.SectionHeader(_clContent, $"YOUR WISHLIST  ({_wantDraft.Count}/10)  —  tap to add/remove · dimmed = you don't own it");
                // The filter lets every catalog pog through, owned or not; ownership only changes
                // how each tile is drawn.
                if (RenderTilesBySet(_clContent, _clSearchText, d => true,
                    (grid, d) =>
                    {
                        // A zero count is treated the same as having no entry.
                        bool owned = _owned.TryGetValue(d.id, out int ownedN) && ownedN > 0;
                        bool wanted = _wantDraft.Contains(d.id);
                        var tile = MakeTradeTile(grid, d, () =>
                        {
                            // Toggle: removing is always allowed, and adding stops at 10 wishes
                            // without any message.
                            if (_wantDraft.Contains(d.id)) _wantDraft.Remove(d.id);
                            else if (_wantDraft.Count < 10) _wantDraft.Add(d.id);
                            BuildCreateListingUI();
                        }, owned, wanted, null);
                        // Only owned pogs show a count badge.
                        if (owned) tile.SetCount(ownedN);
                    }, true) == 0)
                {
                    UIKit.Label(_clContent, $"No pogs match \"{_clSearchText}\".", 15, dim, TextAnchor.MiddleCenter);
                }
            }
        }

        IEnumerator DoCreateListing()
        {
            // Both checks run before any network call, so an incomplete listing is never sent.
            if (_offerDraft.Count == 0) { _clStatus.text = "add at least one pog to offer"; yield break; }
            if (_wantDraft.Count == 0) { _clStatus.text = "add at least one pog to your wishlist"; yield break; }
            _clStatus.text = "publishing…";
            var b = new CreateListingBody
            {
                offers = _offerDraft.Select(o => new CreateOfferBody { defId = o.defId, price = o.price }).ToArray(),
                wantDefs = _wantDraft.ToArray()
            };
            // r stays null if the callback never runs, and the failure branch below handles that
            // case.
            CreateListingResp r = null;
            yield return _menuClient.CreateListing(b, x => r = x);
            // Success requires a non-empty listing id in the response.
            if (r != null && !string.IsNullOrEmpty(r.id))
            {
                AudioKit.Success();
                // Drafts are cleared only on success, so a failed publish keeps the player's
                // choices for another try.
                _offerDraft.Clear(); _wantDraft.Clear();
                // The collection is re-fetched and applied before switching screens; its error
                // callback is ignored.
                yield return _menuClient.FetchCollection(ApplyCollection, _ => { });
                Show(Screen.Market);
                SetMarketTab(1);
            }
            else
            {
                // A server message takes priority; otherwise a generic ownership hint is shown.
                _clStatus.text = string.IsNullOrEmpty(r?.message) ? "couldn't publish — check you still own those pogs" : r.message;
                AudioKit.Error();
            }
        }
    #endregion
    #region direct-trade
        /// Sends the invite and stays on whatever screen you're on (a status line confirms); the
        /// trade window only opens once the friend accepts (see OnTradeStarting below).
        IEnumerator DoTradeInvite(string toId, string handle)
        {
            if (_menuClient == null) yield break;
            // A second invite is refused while a trade window is already open.
            if (_pTrade != null && _pTrade.activeSelf)
            {
                if (_friendStatus != null) _friendStatus.text = "finish your current trade first";
                yield break;
            }
            TradeInviteResp r = null;
            yield return _menuClient.TradeInvite(toId, x => r = x);
            // Success is judged by a non-empty id in the response; a null response falls back to
            // the server message or a generic text.
            if (_friendStatus != null)
                _friendStatus.text = (r != null && !string.IsNullOrEmpty(r.id)) ? $"trade invite sent to {handle}…" : (string.IsNullOrEmpty(r?.message) ? "couldn't invite to trade" : r.message);
        }

        /// Incoming trade invite. Auto-declines while you're mid-trade/mid-battle.
        void OnTradeInvite(string sessionId, string fromHandle)
        {
            // Without a prompt panel the invite is ignored entirely, neither accepted nor
            // declined.
            if (_pTradeInvite == null) return;
            // An open trade window, a non-null _client or the _practice flag each cause an
            // automatic decline.
            if ((_pTrade != null && _pTrade.activeSelf) || _client != null || _practice)
            {
                StartCoroutine(_menuClient.TradeDecline(sessionId));
                return;
            }
            // Stored for AcceptTradeInvite or DeclineTradeInvite, which both consume it.
            _tradeInvitePromptId = sessionId;
            if (_tradeInviteLabel != null) _tradeInviteLabel.text = $"{fromHandle} wants to trade with you";
            // Moved to the last sibling so the prompt draws above the other panels.
            _pTradeInvite.transform.SetAsLastSibling();
            _pTradeInvite.SetActive(true);
            AudioKit.Notify();
        }

        IEnumerator AcceptTradeInvite()
        {
            // The id is read and cleared before the first yield, so a second tap sees null and
            // stops instead of accepting twice.
            string id = _tradeInvitePromptId;
            _tradeInvitePromptId = null;
            if (_pTradeInvite != null) _pTradeInvite.SetActive(false);
            if (string.IsNullOrEmpty(id)) yield break;
            // The accept callback does nothing; the window opens only when the server sends the
            // trade-start event.
            yield return _menuClient.TradeAccept(id, () => { });
            // OnTradeStarting (below) opens the window.
        }

        IEnumerator DeclineTradeInvite()
        {
            // The same read-then-clear pattern as accepting, so a decline is sent at most once per
            // prompt.
            string id = _tradeInvitePromptId;
            _tradeInvitePromptId = null;
            if (_pTradeInvite != null) _pTradeInvite.SetActive(false);
            if (!string.IsNullOrEmpty(id)) yield return _menuClient.TradeDecline(id);
        }

        void OnTradeStarting(string id)
        {
            // Resets all per-trade state, since the same window and fields are reused for every
            // trade.
            _tradeId = id;
            _iLocked = false;
            _tradeMyDraft.Clear();
            _tradeInvitePromptId = null;
            if (_pTradeInvite != null) _pTradeInvite.SetActive(false);
            if (_tradeStatus != null) _tradeStatus.text = "";
            if (_tradeHeading != null) _tradeHeading.text = "TRADE";
            // Cleared so EnsureTradeData cannot redraw a state message left over from an earlier
            // trade.
            _lastTradeState = null;
            // Clear the grids before the first state message lands, so stale items from a
            // previous trade never briefly flash.
            ClearChildren(_tradeMineCol);
            ClearChildren(_tradeTheirsCol);
            ClearChildren(_tradeAddGrid);
            if (_pTrade != null) { _pTrade.transform.SetAsLastSibling(); _pTrade.SetActive(true); }
            // Catalog and collection load asynchronously; a state message that arrives first is
            // drawn with whatever data exists, then redrawn once loading ends.
            StartCoroutine(EnsureTradeData());
        }

        IEnumerator EnsureTradeData()
        {
            if (_menuClient == null) { yield break; }
            if (_catalogData == null) yield return LoadCatalog();
            yield return _menuClient.FetchCollection(ApplyCollection, _ => { });
            // Redraws only if the window is still open and a state message has already arrived.
            if (_pTrade != null && _pTrade.activeSelf && _lastTradeState != null) RenderTradeState(_lastTradeState);
        }

        void OnTradeState(TradeStateMsg m)
        {
            // State messages are dropped while the window is closed.
            if (m == null || _pTrade == null || !_pTrade.activeSelf) return;
            // With no current trade id any session is accepted; otherwise messages for other
            // sessions are dropped.
            if (!string.IsNullOrEmpty(_tradeId) && m.id != _tradeId) return;
            // Kept so EnsureTradeData can redraw it once data has loaded.
            _lastTradeState = m;
            RenderTradeState(m);
        }

        /// <summary>
        /// Counts items per def id, for example [a, b, a] gives a×2 and b×1; each tile shows one
        /// def with its count.
        /// </summary>
        static IEnumerable<KeyValuePair<string, int>> GroupByDef(TradeStageItem[] items)
        {
            var counts = new Dictionary<string, int>();
            foreach (var it in items)
                counts[it.defId] = counts.TryGetValue(it.defId, out int c) ? c + 1 : 1;
            return counts;
        }

        void RenderTradeState(TradeStateMsg m)
        {
            // Returns null when the catalog is not loaded, which makes the loops below skip that
            // tile.
            PogDefData Def(string id) => _catalogData?.defs?.FirstOrDefault(x => x.id == id);
            string tick(bool locked) => locked ? "<color=#3ad36a>LOCKED ✓</color>" : "<color=#9aa0aa>not locked</color>";

            // The side is picked by comparing aId with _myId; anyone who is not A is treated as B.
            bool imA = m.aId == _myId;
            var mine = (imA ? m.aItems : m.bItems) ?? Array.Empty<TradeStageItem>();
            var theirs = (imA ? m.bItems : m.aItems) ?? Array.Empty<TradeStageItem>();
            // The lock flag comes from the server here, and ToggleTradeLock and the tile handlers
            // read it.
            _iLocked = imA ? m.aLocked : m.bLocked;
            bool themLocked = imA ? m.bLocked : m.aLocked;
            string themHandle = imA ? m.bHandle : m.aHandle;
            if (string.IsNullOrEmpty(themHandle)) themHandle = "Trader";

            _tradeHeading.text = $"TRADE — {themHandle}";

            // The local staged list is replaced by the server's view, overwriting any optimistic
            // change made by StageAdd or StageRemove.
            _tradeMyDraft.Clear();
            foreach (var it in mine) _tradeMyDraft.Add(it.defId);
            ClearChildren(_tradeMineCol);
            var mineG = UIKit.GridSection(_tradeMineCol, new Vector2(108, 124), new Vector2(8, 8));
            foreach (var kv in GroupByDef(mine))
            {
                var def = Def(kv.Key);
                // An item with an unknown def still counts toward mine.Length, so the "nothing
                // staked" label depends on the raw array.
                if (def == null) continue;
                string defId = kv.Key;
                // Each tap removes one copy, and only while not locked.
                MakeTradeTile(mineG, def, () => { if (!_iLocked) StageRemove(defId); }, true, false, $"×{kv.Value}");
            }
            if (mine.Length == 0) UIKit.Label(_tradeMineCol, "nothing staked yet", 15, new Color(.66f, .68f, .74f), TextAnchor.MiddleCenter);

            ClearChildren(_tradeTheirsCol);
            var theirsG = UIKit.GridSection(_tradeTheirsCol, new Vector2(108, 124), new Vector2(8, 8));
            foreach (var kv in GroupByDef(theirs))
            {
                var def = Def(kv.Key);
                if (def == null) continue;
                // A null handler makes the partner's tiles read-only.
                MakeTradeTile(theirsG, def, null, true, false, $"×{kv.Value}");
            }
            if (theirs.Length == 0) UIKit.Label(_tradeTheirsCol, "nothing staked yet", 15, new Color(.66f, .68f, .74f), TextAnchor.MiddleCenter);

            ClearChildren(_tradeAddGrid);
            // While locked, the add grid is replaced by a hint, so nothing can be staged.
            if (_iLocked)
            {
                UIKit.Label(_tradeAddGrid, "locked — UNLOCK to change your offer", 16, new Color(.7f, .72f, .78f), TextAnchor.MiddleCenter);
            }
            else
            {
                var addG = UIKit.GridSection(_tradeAddGrid, new Vector2(108, 124), new Vector2(8, 8));
                foreach (var def in _catalogData?.defs?.Where(d => _owned.TryGetValue(d.id, out int c) && c > 0) ?? Enumerable.Empty<PogDefData>())
                {
                    // Free copies are owned minus staged: own 3 with 2 staged gives "1 free"; at 0
                    // the tile is dimmed and taps are ignored.
                    int avail = _owned[def.id] - _tradeMyDraft.Count(x => x == def.id);
                    MakeTradeTile(addG, def, () => { if (avail > 0) StageAdd(def.id); }, avail > 0, false, $"{avail} free");
                }
            }

            // Once both sides are locked, only the finalising message is shown.
            _tradeLockState.text = (_iLocked && themLocked)
                ? "<color=#f2d24a>both locked — finalizing trade…</color>"
                : $"You {tick(_iLocked)}      ·      {themHandle} {tick(themLocked)}\n<size=14><color=#6b7280>an idle trade closes automatically after ~2 minutes</color></size>";
            var btnText = _tradeLockBtn != null ? _tradeLockBtn.GetComponentInChildren<Text>() : null;
            if (btnText != null) btnText.text = _iLocked ? "UNLOCK" : "LOCK";
        }

        void StageAdd(string def)
        {
            // No staging without an active trade, and never more than 10 items in total.
            if (string.IsNullOrEmpty(_tradeId) || _tradeMyDraft.Count >= 10) return;
            int owned = _owned.TryGetValue(def, out int c) ? c : 0;
            // Blocks staging more copies than owned; a def missing from _owned counts as 0 owned.
            if (_tradeMyDraft.Count(x => x == def) >= owned) return;
            _tradeMyDraft.Add(def);
            // Sends the whole list, not a change; the next state message replaces the local copy.
            StartCoroutine(_menuClient.TradeSetOffer(_tradeId, _tradeMyDraft.ToArray()));
        }

        void StageRemove(string def)
        {
            // Removes one copy, the last staged one.
            int i = _tradeMyDraft.LastIndexOf(def);
            if (i < 0 || string.IsNullOrEmpty(_tradeId)) return;
            _tradeMyDraft.RemoveAt(i);
            StartCoroutine(_menuClient.TradeSetOffer(_tradeId, _tradeMyDraft.ToArray()));
        }

        IEnumerator ToggleTradeLock()
        {
            if (_menuClient == null || string.IsNullOrEmpty(_tradeId)) yield break;
            // Chooses lock or unlock from the last server-reported state; the button label changes
            // only when a new state message arrives.
            if (_iLocked) yield return _menuClient.TradeUnlock(_tradeId);
            else yield return _menuClient.TradeLock(_tradeId);
        }

        void CancelTradeWindow()
        {
            // The server is told without waiting, and the window closes locally at once.
            if (_menuClient != null && !string.IsNullOrEmpty(_tradeId))
                StartCoroutine(_menuClient.TradeCancel(_tradeId));
            CloseTradeWindow();
        }

        void CloseTradeWindow()
        {
            // Local teardown only; it sends nothing to the server.
            _tradeId = null;
            _iLocked = false;
            _tradeMyDraft.Clear();
            if (_pTrade != null) _pTrade.SetActive(false);
        }

        void OnTradeConfirmed(string id)
        {
            AudioKit.Success();
            // The window closes before the refresh, so the toast lands on whichever screen is
            // showing underneath.
            CloseTradeWindow();
            StartCoroutine(AfterTradeRefresh("Trade complete!"));
        }

        void OnTradeEnded(string id)
        {
            // Captured before CloseTradeWindow hides the panel; it tells an ended open trade apart
            // from one that never opened.
            bool wasOpen = _pTrade != null && _pTrade.activeSelf;
            // Also dismisses a pending invite prompt whose session has ended.
            if (_pTradeInvite != null && _pTradeInvite.activeSelf) { _pTradeInvite.SetActive(false); _tradeInvitePromptId = null; }
            CloseTradeWindow();
            if (wasOpen) AudioKit.Error();
            // The toast is shown only on the main screen.
            if (_screen == Screen.Main) BottomToast(wasOpen ? "trade cancelled by the other player (or timed out)" : "trade cancelled");
        }

        void OnTradeErrorMsg(string msg)
        {
            // An empty message falls back to a generic unavailability text.
            if (_tradeStatus != null) _tradeStatus.text = string.IsNullOrEmpty(msg) ? "a pog became unavailable" : msg;
        }
    #endregion
    #region listings-nav

        /// listing.sold push (another player bought one of your active listings)
        void OnListingSold()
        {
            AudioKit.Notify();
            if (_screen == Screen.Main) BottomToast("one of your listings sold!");
            // Refreshes only if the market is on screen; the main screen gets a toast instead.
            if (_screen == Screen.Market) StartCoroutine(AfterTradeRefresh());
        }

        IEnumerator AfterTradeRefresh(string toast = null)
        {
            // The collection loads first, then the market; the screen checks run after these
            // yields, so the toast follows the screen current at that moment.
            if (_menuClient != null) yield return _menuClient.FetchCollection(ApplyCollection, _ => { });
            if (_screen == Screen.Market) yield return RefreshMarket();
            if (!string.IsNullOrEmpty(toast))
            {
                if (_screen == Screen.Main) BottomToast(toast);
                else if (_screen == Screen.Market && _marketStatus != null) _marketStatus.text = toast;
            }
        }

    #endregion

        // RectTransform-based horizontal flex row (LayoutElement), used by the create-listing screen.
        RectTransform Row(Transform parent, float height)
        {
            var go = new GameObject("Row", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // Children get their widths from LayoutElements: labels take spare width, and buttons
            // keep fixed widths.
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 6; h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = h.childControlHeight = true; h.childForceExpandWidth = false; h.childForceExpandHeight = true;
            go.AddComponent<LayoutElement>().preferredHeight = height;
            return rt;
        }

        Text RowLabel(Transform row, string text, Color color)
        {
            var t = UIKit.Label(row, text, 19, color, TextAnchor.MiddleLeft);
            // Overflow keeps long row text on one line instead of wrapping.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var le = t.GetComponent<LayoutElement>();
            // flexibleWidth 1 lets the label absorb all width the fixed buttons leave.
            le.flexibleWidth = 1; le.preferredHeight = 44;
            return t;
        }

        Button RowButton(Transform row, string text, float width, Action onClick)
        {
            var b = UIKit.Button(row, text, onClick, 44);
            var le = b.GetComponent<LayoutElement>();
            // flexibleWidth 0 keeps each button at its preferred width.
            le.preferredWidth = width; le.flexibleWidth = 0;
            var t = b.GetComponentInChildren<Text>(); if (t != null) t.fontSize = 18;
            return b;
        }
        #region bottom-bar
        // ---------------------------------------------------------------- bottom bar
        void BuildBottomBar()
        {
            // Bar width in layout units; every section x position below is a fraction of it.
            float w = 2675.1592f;
            var go = new GameObject("BottomBar", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_pMain.transform, false);
            // Anchor and pivot at the bottom centre keep the bar flush with the bottom edge of the
            // main panel.
            rt.pivot = new Vector2(0.5f, 0f); rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(w, BottomBarH);
            rt.anchoredPosition = new Vector2(0, 0);
            _bottomBar = go;

            // Wide stat-cards art behind the three section buttons.
            var art = new GameObject("Art", typeof(RectTransform), typeof(Image));
            var artRt = (RectTransform)art.transform;
            artRt.SetParent(rt, false);
            UIKit.Stretch(artRt);
            var artImg = art.GetComponent<Image>();
            artImg.sprite = UISkin.LoadTexSprite("UI/bottombar", 0);
            artImg.preserveAspect = false;
            artImg.raycastTarget = false;
            // Without the art, fall back to a dark, nearly opaque bar.
            if (artImg.sprite == null) artImg.color = new Color(0.06f, 0.05f, 0.10f, 0.96f);

            // Pod row: 3 sections tiling the art's three stat cards.
            float newsX = -0.224f * w, questsX = -0.136f * w;
            float rankedX = 0.06800002f * w, friendsX = 0.17199999f * w;
            float questsRight = -0.065f * w, rankedRight = 0.14999998f * w;
            float friendsRight = 0.25f * w;

            // ---- NEWS plaque on the bottom band.
            BuildNewsPlaque(rt, newsX);

            _bbQuests = BottomSection(rt, questsX, questsRight, "DAILY QUESTS", "TAP TO VIEW", UISkin.Primary, null, 0f, () => { AudioKit.Click(); Show(Screen.Quests); });
            // _lastProgFill holds the most recently created bar's fill — the daily quests pod's bar.
            _bbQuestFill = _lastProgFill;
            BottomSection(rt, rankedX, rankedRight, "RANKED SEASON", "COMING SOON", new Color(0.55f, 0.57f, 0.64f), null, -1f,
                () => BottomToast("Ranked season — coming soon"));
            _bbFriends = BottomSection(rt, friendsX, friendsRight, "FRIENDS", "0 ONLINE", new Color(0.42f, 0.95f, 0.50f), null, -1f,
                () => { AudioKit.Click(); ToggleDock(); });
            // Found by child name; if no child matches, the friends badge fields stay unset.
            var friendsSec = rt.Find("Pod_FRIENDS");
            if (friendsSec != null)
            {
                var (badgeGo, badgeText) = MakeBadge(friendsSec, new Vector2(-4, 6), 30f);
                _bbFriendsBadge = badgeGo; _bbFriendsBadgeText = badgeText;
            }

            // Transient toast strip just above the bottom bar.
            var toast = new GameObject("BBToast", typeof(RectTransform), typeof(Image));
            var tRt = (RectTransform)toast.transform;
            tRt.SetParent(_pMain.transform, false);
            tRt.pivot = new Vector2(0.5f, 0f); tRt.anchorMin = tRt.anchorMax = new Vector2(0.5f, 0f);
            // The toast sits 14 units above the bar's top edge.
            tRt.sizeDelta = new Vector2(560, 42); tRt.anchoredPosition = new Vector2(0, BottomBarH + 14);
            var timg = toast.GetComponent<Image>(); timg.sprite = UISkin.RoundedFrame(22, 3); timg.type = Image.Type.Sliced;
            timg.color = new Color(0.05f, 0.04f, 0.09f, 0.95f); timg.raycastTarget = false;
            _bbToast = UIKit.Label(toast.transform, "", 20, new Color(0.96f, 0.94f, 0.88f), TextAnchor.MiddleCenter);
            UIKit.Stretch(_bbToast.rectTransform);
            _bbToast.raycastTarget = false;
            // It starts hidden, with an empty label.
            toast.SetActive(false);
        }
        #endregion
    }
}
