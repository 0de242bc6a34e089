using System.Collections;
using System.Collections.Generic;
using TorneRex.Data;
using TorneRex.Input;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        void BuildCasualPicker()
        {
            // Rebuilt every offer tick to repaint the countdown; per-count art RTs pile
            // up each rebuild, so drop the old ones before clearing the rows.
            ReleaseTileRTs();
            // Destroy is deferred to the end of the frame, so the children remain while this loop
            // walks back over them.
            for (int i = _commitGrid.childCount - 1; i >= 0; i--)
                Destroy(_commitGrid.GetChild(i).gameObject);

            var row = Row(_commitGrid, 150);
            var hlg = row.GetComponent<HorizontalLayoutGroup>();
            if (hlg != null) hlg.childAlignment = TextAnchor.MiddleCenter; // center the −N +
            RowButton(row, "−", 110, () => AdjustCasual(-1));
            _casualNLabel = UIKit.Label(row, _commitCasualN.ToString(), 90, UIKit.Accent, TextAnchor.MiddleCenter);
            _casualNLabel.font = UIKit.FontBold;
            // Labels auto-expand in HorizontalLayoutGroup; the HUGE pog count should stack centered between − and +.
            var numLayout = _casualNLabel.GetComponent<LayoutElement>();
            numLayout.preferredWidth = 180;            // reserve space for up to 3 digits
            numLayout.flexibleWidth = 0;
            numLayout.preferredHeight = 150;
            RowButton(row, "+", 110, () => AdjustCasual(1));
        }

        void AdjustCasual(int delta)
        {
            if (_commitSent || _client == null || _client.YourCommitted) return;
            // Clamp between one pog and the cap the client reports for this offer.
            _commitCasualN = Mathf.Clamp(_commitCasualN + delta, 1,
                _client.MaxCasual);
            if (_casualNLabel != null) _casualNLabel.text = _commitCasualN.ToString();
            // Repaint the commit screen so it reflects the new count.
            ShowCommitScreen();   // refresh the commit screen for the new N
        }

        /// <summary>Repaint the commit screen for the incoming round as live TILES — the art
        /// you're staking with, each with a − [qty] + beside it. RTs released on rebuild.</summary>
        void BuildCommitRows(string[] defIds, int[] counts)
        {
            ReleaseTileRTs();
            _commitQtyLabels.Clear();
            for (int i = _commitGrid.childCount - 1; i >= 0; i--)
                Destroy(_commitGrid.GetChild(i).gameObject);
            // The grid is already cleared, so a missing catalog leaves an empty commit list.
            if (_catalogData?.defs == null) return;
            for (int i = 0; i < defIds.Length; i++)
            {
                var d = System.Linq.Enumerable.FirstOrDefault(_catalogData.defs,
                    x => x.id == defIds[i]);
                // A missing or short counts array defaults the cap to 1. Unknown ids and caps of
                // zero or less get no row.
                int max = counts != null && i < counts.Length ? counts[i] : 1;
                if (d == null || max <= 0) continue;
                MakeCommitRow(d, max);
            }
        }

        /// <summary>One real pog in the commit — rendered live (a snapshot first, its art
        /// once loaded), name + cap beside it, then − [qty] +.</summary>
        void MakeCommitRow(PogDefData d, int max)
        {
            var row = Row(_commitGrid, 96);
            const float SIZE = 88;

            var pog = new GameObject("Pog", typeof(RectTransform), typeof(RawImage));
            pog.transform.SetParent(row, false);
            var le = pog.AddComponent<LayoutElement>();
            le.preferredWidth = SIZE; le.preferredHeight = SIZE;
            var raw = pog.GetComponent<RawImage>();
            raw.raycastTarget = false;
            var rt = PogStudio.NewRT(176);
            // Tracked so the next ReleaseTileRTs drops it along with the row.
            _tileRTs.Add(rt);
            raw.texture = rt;
            // Draw with no art first so the tile isn't blank while the texture loads.
            RenderTileSnapshot(d, null, rt);
            if (!string.IsNullOrEmpty(d.frontArtHash) && _artCache != null)
            {
                var capturedRT = rt;
                _artCache.GetTexture(d.frontArtHash, tex => {
                    // The art can arrive after a rebuild. Unity's == null is true for a destroyed
                    // texture, so a released RT is skipped rather than drawn into.
                    if (capturedRT != null) RenderTileSnapshot(d, tex, capturedRT);
                });
            }

            var nameL = UIKit.Label(row, $"{d.displayName}\n" +
                $"<size=15><color=#9aa0aa>up to {max}</color></size>", 22, Color.white, TextAnchor.MiddleLeft);
            var nameLayout = nameL.GetComponent<LayoutElement>();
            nameLayout.flexibleWidth = 1;
            nameLayout.preferredHeight = SIZE;

            RowButton(row, "−", 58, () => AdjustQty(d.id, -1, max));
            var qtyL = UIKit.Label(row, "0", 30, UIKit.Accent, TextAnchor.MiddleCenter);
            var qtyLayout = qtyL.GetComponent<LayoutElement>();
            qtyLayout.preferredWidth = 56;
            qtyLayout.flexibleWidth = 0;
            qtyLayout.preferredHeight = SIZE;
            _commitQtyLabels[d.id] = qtyL;
            RowButton(row, "+", 58, () => AdjustQty(d.id, +1, max));
        }

        void AdjustQty(string id, int delta, int max)
        {
            // No edits once a commit is in flight or confirmed. A failed send clears _commitSent,
            // which reopens editing.
            if (_commitSent || _client == null || _client.YourCommitted) return;
            int cur = _commitQty.TryGetValue(id, out var c) ? c : 0;
            // Total-commit guard: a round can stake at most the round's cap in total
            // (or this pog's max when no cap is given). Guard the *total* here and flash
            // a hint instead of creeping past the cap.
            if (delta > 0)
            {
                // The cap is on the total across all pogs, and it is checked before this pog's own
                // clamp. YourMaxCommit of zero or less means no round cap, so this pog's max
                // stands in. With a cap of 3 and 3 already staked, + is refused even on a pog
                // still at 0.
                int total = _client.YourMaxCommit > 0 ? _client.YourMaxCommit : max;
                if (CommitTotal() >= total) { FlashRoundCap(); return; }
            }
            // Lowering is never blocked by the total guard. The result stays within 0..max for
            // this pog.
            int next = Mathf.Clamp(cur + delta, 0, max);
            _commitQty[id] = next;
            if (_commitQtyLabels.TryGetValue(id, out var q)) q.text = next.ToString();
        }

        // Flash the commit status line when the round cap is hit but the player tries to add more.
        void FlashRoundCap()
        {
            if (_commitStatus != null && _client != null)
                _commitStatus.text = $"<color=#f2b04a>field up to {_client.YourMaxCommit} this round — keep at least one pog for each later round.</color>";
        }

        void DoCommit()
        {
            if (_client == null || _commitSent) return;
            // Without a stake match this is credits mode: it sends the casual count, and an empty
            // pog selection is allowed.
            bool credits = !_client.StakesMatch;
            if (!credits && CommitTotal() == 0) return;
            // Set before the request goes out so a second press can't send twice. Only a failed
            // callback clears it again.
            _commitSent = true;
            if (_commitStatus != null) _commitStatus.text = "fielding…";
            if (_commitBtn != null) _commitBtn.interactable = false;
            System.Action<bool> onCommit = ok =>
            {
                if (!ok)
                {
                    _commitSent = false;
                    if (_commitStatus != null) _commitStatus.text = "couldn't field — try again";
                }
            };
            if (credits)
                _client.CommitCount(_commitCasualN, onCommit); // credits mode: just a count
            else
            {
                // Flatten id→qty into repeated ids.
                var flat = new System.Collections.Generic.List<string>();
                foreach (var kv in _commitQty)
                    for (int i = 0; i < kv.Value; i++) flat.Add(kv.Key);
                _client.Commit(flat.ToArray(), onCommit);
            }
        }

        void HandleEscape()
        {
            // Each Escape does exactly one thing: inspect closes first, then any popup, then the
            // trade invite, the trade window and chat. Only then does the screen change.
            if (_inspecting) { CloseInspect(); return; }
            // Any open popup closes first instead of leaving the screen.
            foreach (var pop in new[] { _pPlayChoose, _pHowTo, _pWager, _pForfeit, _pInvite, _pInviteSend, _pReveal, _pRedeem, _pBuy })
                if (pop != null && pop.activeSelf) { pop.SetActive(false); return; }
            // Trade invite popup open: treat Escape as "Decline".
            if (_pTradeInvite != null && _pTradeInvite.activeSelf)
            {
                StartCoroutine(DeclineTradeInvite());
                return;
            }
            // Trade window open: treat Escape as "pull out of the trade / close".
            if (_pTrade != null && _pTrade.activeSelf)
            {
                CancelTradeWindow();
                return;
            }
            // Chat window open: close it instead of escaping the match.
            if (_chatWindow != null && _chatWindow.activeSelf)
            {
                CloseChatWindow();
                return;
            }
            switch (_screen)
            {
                case Screen.Settings:
                    // Escape saves the settings and goes back.
                    SaveSettings();
                    Show(Screen.Main);
                    break;
                case Screen.Collection:
                    CollectionBack();
                    break;
                case Screen.Deck:
                case Screen.Shop:
                case Screen.News:
                    Show(Screen.Main);
                    break;
                case Screen.CreateListing:
                    Show(Screen.Market);
                    break;
                case Screen.Market:
                    Show(Screen.Main);
                    break;
                // This only leaves the summary state; no screen is shown from here.
                case Screen.RoundSummary:
                    _inRoundSummary = false;
                    break;
                case Screen.Lobby:
                    // Backing out of the lobby leaves the match and returns to the menu.
                    LeaveMatch();
                    Show(Screen.Main);
                    break;
                // A live match may be forfeited here, so these go through the confirm popup.
                case Screen.Hud:
                case Screen.Commit:
                    ConfirmExit();
                    break;
            }
        }

        System.Collections.IEnumerator DoAddOpponent()
        {
            if (_client == null || string.IsNullOrEmpty(_client.OpponentName)) yield break;
            EnsureMenuClient();
            if (_resultAddBtn != null) _resultAddBtn.interactable = false;
            if (_resultAddLabel != null) _resultAddLabel.text = "sending…";
            FriendActionResp r = null;
            yield return _menuClient.SendFriendRequest(_client.OpponentName,
                x => r = x);
            // r stays null if the callback never fires, which reads as "couldn't add". An ALREADY
            // error is reported as already being friends.
            if (_resultAddLabel != null)
                _resultAddLabel.text = r != null && string.IsNullOrEmpty(r.error)
                    ? (r.status == "ACCEPTED" ? "friends!" : "request sent")
                    : r?.error == "ALREADY" ? "already friends" : "couldn't add";
            StartCoroutine(RefreshFriendsState());
        }

        /// <summary>Mid-match back button: while a match is live, backing out means
        /// forfeiting it — confirm before doing that. In practice / no live match, exit freely.</summary>
        void ConfirmExit()
        {
            // Exit without a prompt in practice, with no client, or when the match is neither
            // active nor in its commit phase.
            if (_practice || _client == null || (!_client.IsActive && !_client.InCommit))
            {
                ExitToMenu();
                return;
            }
            if (_forfeitBody != null)
            {
                string opp = string.IsNullOrEmpty(_client.OpponentName) ? "your opponent" : _client.OpponentName;
                _forfeitBody.text = _client.StakesMatch
                    ? $"Leaving now FORFEITS the match — any pogs you've staked go to {opp}."
                    : "Leaving now forfeits the match to your opponent.";
            }
            if (_pForfeit != null) _pForfeit.SetActive(true);
        }

        void OnChatSubmit(string text)
        {
            if (_client != null && !string.IsNullOrWhiteSpace(text)) _client.SendChat(text);
            // The input is cleared and refocused even when blank text wasn't sent.
            if (_chatInput != null) { _chatInput.text = ""; _chatInput.ActivateInputField(); }
        }

        static void AddLine(RectTransform parent, Vector2 size)
        {
            var line = new GameObject("Line", typeof(RectTransform), typeof(Image));
            line.transform.SetParent(parent, false);
            var rt = (RectTransform)line.transform;
            // Centred anchors make sizeDelta the line's exact size.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            line.GetComponent<Image>().color = new Color(1, 1, 1, 0.16f);
        }

        /// <summary>Throw controls only appear while YOU have control of the active pog.</summary>
        void DriveThrowHud(bool show)
        {
            _hudHint.gameObject.SetActive(show);
            _powerRow.SetActive(show);
            _spinPad.SetActive(show);
            if (_slamBtn != null) _slamBtn.SetActive(show);
            if (_tiltBtns != null)
                _tiltBtns.SetActive(show);
            // The controls toggle every call; their values are refreshed only while shown.
            if (!show || _view == null) return;
            UIKit.SetBar(_powerFill, _view.ChargePower);
            if (_powerCaption != null)
            {
                // Make charging unmistakable: caption + colour flip the instant the
                // button is held, so the release-to-throw moment reads at a distance.
                _powerCaption.text = _view.IsCharging ? "RELEASE TO THROW" : "STRENGTH";
                _powerCaption.color = _view.IsCharging
                    ? new Color(0.95f, 0.85f, 0.40f)
                    : new Color(0.70f, 0.75f, 0.80f);
            }
            var c = _view.ClickOffset;
            // The offset is clamped to the unit square, then scaled to 52 px, so (0.5, -2) becomes
            // (26, -52).
            _spinDot.anchoredPosition = new Vector2(Mathf.Clamp(c.x, -1f, 1f), Mathf.Clamp(c.y, -1f, 1f)) * 52f;
            _spinLabel.text = $"curl {_view.CurlInput:0.0}";
        }

        /// <summary>Tilt readout — shown while YOU own the active pog.</summary>
        void UpdateTiltReadout(bool show)
        {
            if (_hudTilt == null) return;
            _hudTilt.gameObject.SetActive(show);
            if (show && _view != null)
            {
                int deg = Mathf.RoundToInt(_view.TiltDeg);
                // The angle is rounded first, so 7.6° counts as 8 and reads "angled". 50° and up
                // reads "edge-on".
                string feel = deg < 8 ? "flat" : deg >= 50 ? "edge-on" : "angled";
                // Touch mode has no Q/E keys, so leave out the "Q/E to angle" hint.
                _hudTilt.text = PlayerInputRouter.TouchMode
                    ? $"SLAMMER TILT  {deg}° ({feel})"
                    : $"SLAMMER TILT  {deg}° ({feel})   ·   Q/E to angle";
            }
        }

        // The throwing test's own little result log. At most 10 lines.
        void OnPracticeThrowResult(int won, int total)
        {
            _practiceThrowNum++;
            // Newest goes on top. The 11th entry pushes the oldest off the bottom.
            _practiceLogLines.Insert(0, $"#{_practiceThrowNum}:  {won} flipped");
            if (_practiceLogLines.Count > 10) _practiceLogLines.RemoveAt(_practiceLogLines.Count - 1);
            if (_practiceLog != null) _practiceLog.text = string.Join("\n", _practiceLogLines);
        }

        void UpdateTurnClock(bool hidden)
        {
            if (_hudClock == null) return;
            int sec = _client != null ? _client.TurnSecondsRemaining : 0;
            int turn = _client != null ? _client.TurnIndex : 0;
            // No time left, or a hidden HUD, hides the clock instead of showing 0s.
            if (sec <= 0 || hidden) { _hudClock.gameObject.SetActive(false); return; }
            // Re-anchor only when the turn or the reported seconds change. Between updates the
            // clock counts down locally on unscaled time, so timeScale doesn't slow it. For
            // example, 30s at t=100 anchors at 130, and at t=112.3 it shows ceil(17.7) = 18.
            if (turn != _clockAnchorTurn || sec != _clockAnchorSec)
            {
                _clockAnchorTurn = turn; _clockAnchorSec = sec;
                _clockAnchorTime = Time.unscaledTime + sec;   // the turn just started — count it down locally
            }
            int remain = Mathf.Max(0, Mathf.CeilToInt(_clockAnchorTime - Time.unscaledTime));
            _hudClock.gameObject.SetActive(true);
            // Flag your own turn loudly so the inputs aren't a surprise.
            _hudClock.text = _client.IsYourTurn ? $"{remain}s — your turn to slam" : $"{remain}s";
            // At 5s or less it turns red, at 15s or less amber, otherwise grey.
            _hudClock.color = remain <= 5 ? new Color(0.95f, 0.35f, 0.30f)
                            : remain <= 15 ? new Color(0.97f, 0.75f, 0.30f) : new Color(0.80f, 0.85f, 0.90f);
        }

        // The start-of-round picker's own countdown — same local count-down trick as the
        // throw clock, re-anchored whenever the seconds or the round change.
        void UpdateCommitClock()
        {
            if (_commitClock == null || _client == null) return;
            if (_client.YourCommitted || _commitSent || !_client.InCommit) { _commitClock.gameObject.SetActive(false); return; }
            int sec = _client.TurnSecondsRemaining;
            if (sec <= 0) { _commitClock.gameObject.SetActive(false); return; }
            // A new round re-anchors even if the seconds match the last round's value.
            if (sec != _commitClockAnchorSec || _client.Round != _commitClockAnchorRound)
            {
                _commitClockAnchorSec = sec; _commitClockAnchorRound = _client.Round;
                _commitClockAnchorTime = Time.unscaledTime + sec;
            }
            int remain = Mathf.Max(0, Mathf.CeilToInt(_commitClockAnchorTime - Time.unscaledTime));
            _commitClock.gameObject.SetActive(true);
            _commitClock.text = $"{remain}s to pick";
            _commitClock.color = remain <= 5 ? new Color(0.95f, 0.35f, 0.30f) : new Color(0.97f, 0.75f, 0.30f);
        }

        /// <summary>
        /// Keeps only the last 6 chat lines, dropping the oldest.
        /// </summary>
        void OnChat(string from, string text) { _chatLines.Add(from + ": " + text); while (_chatLines.Count > 6) _chatLines.RemoveAt(0); if (_chatLog != null) _chatLog.text = string.Join("\n", _chatLines); }

        void LeaveMatch()
        {
            _practice = false;
            // The server is told only when there is a match id and a logged-in session.
            if (_client != null && !string.IsNullOrEmpty(_client.MatchId) && AuthSession.LoggedIn)
            {
                EnsureMenuClient();
                if (_menuClient != null) StartCoroutine(_menuClient.LeaveServer(_client.MatchId));
            }
            // Unhook before the client is destroyed so OnChat isn't left on it.
            if (_client != null) _client.ChatReceived -= OnChat;
            if (_view != null) { Destroy(_view.gameObject); _view = null; }
            if (_client != null) { Destroy(_client.gameObject); _client = null; }
            // The client is gone, so tear the HUD portrait column down directly,
            // or it's still sitting on the main menu.
            ClearHudSlammers();
            if (_hudSlammerPanel != null) _hudSlammerPanel.SetActive(false);
            // Reset the per-match commit and banner state so none of it carries into the next
            // match.
            _commitBuiltRound = -1; _commitSent = false; _commitQty.Clear();
            _bannerRound = -1;
            if (_pRoundBanner != null) _pRoundBanner.SetActive(false);
            // Destroy any leftover match objects by name — otherwise quitting mid-replay
            // keeps animating everything.
            foreach (var n in new[] { "OnlinePlayback", "OnlineBoard", "OnlinePile", "OnlineSlammer" })
            {
                // GameObject.Find sees only active objects and returns one per name.
                var g = GameObject.Find(n);
                if (g != null) Destroy(g);
            }
        }

        void SaveSettings()
        {
            if (_serverField != null) GameSettings.ServerUrl = _serverField.text;
            if (_volSlider != null) GameSettings.Volume = _volSlider.value;
            if (_powerSlider != null) GameSettings.PowerSpeed = _powerSlider.value;
            GameSettings.Save();
            GameSettings.Apply();
            // Re-point the networking client at the (possibly new) server immediately.
            if (_menuClient != null) _menuClient.serverUrl = GameSettings.ServerUrl;
            if (_artCache != null) _artCache.serverUrl = GameSettings.ServerUrl;
        }

        void EnsureMenuClient()
        {
            // Each helper is created once and reused, so calling this repeatedly is harmless.
            if (_artCache == null)
            {
                _artCache = new GameObject("TorneRex_ArtCache").AddComponent<PogArtCache>();
                _artCache.serverUrl = GameSettings.ServerUrl;
            }
            if (_menuClient == null)
            {
                _menuClient = new GameObject("TorneRex_MenuClient").AddComponent<OnlineClient>();
                _menuClient.autoConnect = false;          // catalog + collection are HTTP
                _menuClient.config = config;
                _menuClient.serverUrl = GameSettings.ServerUrl;
            }
            if (_studio == null)
            {
                _studio = new GameObject("TorneRex_PogStudio").AddComponent<PogStudio>();
                _studio.backTexture = config != null ? config.backTexture : null;
            }
        }

        IEnumerator LoadCatalog()
        {
            EnsureMenuClient();
            yield return _menuClient.FetchCatalog(d =>
            {
                _catalogData = d;
                // Dispose the previous catalog before it is replaced.
                _catalog?.Dispose();
                _catalog = PogCatalog.FromCatalogData(d);
            }, e => Debug.LogWarning("[TorneRex][Menu] catalog: " + e));
        }

        Dictionary<string, int> ToMap(CollectionResp c)
        {
            var map = new Dictionary<string, int>();
            if (c?.items != null)
                foreach (var it in c.items) map[it.pogId] = it.count;
            return map;
        }

        Dictionary<string, int> ToSlammerMap(CollectionResp c)
        {
            var map = new Dictionary<string, int>();
            if (c?.slammers != null)
                foreach (var it in c.slammers) map[it.slammerId] = it.count;
            return map;
        }

        void ApplyCollection(CollectionResp c)
        {
            _owned = ToMap(c);
            _ownedSlammers = ToSlammerMap(c);
        }

        void OpenCollection()
        {
            if (!AuthSession.LoggedIn) { Show(Screen.Login); return; }
            EnsureMenuClient();
            _collTab = 0; StyleTab(_collTabPogs, true); StyleTab(_collTabSlam, false);
            _collSetId = null; _collFilter = 0; _collSearchText = "";
            if (_collSearch != null) _collSearch.SetTextWithoutNotify("");
            _collectionStatus.text = "loading…";
            ShowLoading(_pCollection.transform, OpenCollection);
            StartCoroutine(LoadCollectionThen());
        }

        IEnumerator LoadCollectionThen()
        {
            // Defs must be loaded before owned counts are applied to tiles. The UI is built only
            // if the fetch succeeded; otherwise the status line holds the error.
            yield return LoadCatalog();
            bool loaded = false;
            yield return _menuClient.FetchCollection(c => { loaded = true; ApplyCollection(c); }, e => _collectionStatus.text = e);
            // Runs whether the fetch succeeded or failed.
            HideLoading();
            if (loaded) BuildCollectionUI();
        }

        /// <summary>Two-level Collection: set list → set detail. Rebuilt from the local
        /// owned counts, so flipping a filter / opening a set is instant (no refetch).</summary>
        void BuildCollectionUI()
        {
            ClearLazyTiles();               // drop the old tiles and their
            ReleaseTileRTs();               // render textures before rebuilding
            // Tiles are lazily bound against the content's parent viewport.
            _lazyViewport = (_collectionContent != null) ? _collectionContent.parent as RectTransform : null;
            for (int i = _collectionContent.childCount - 1; i >= 0; i--)
                Destroy(_collectionContent.GetChild(i).gameObject);
            if (_catalogData == null || _catalogData.defs == null)
            { _collectionStatus.text = "no catalog"; return; }

            // The pogs-search bar only means anything inside a set detail (it filters
            // THAT set's tiles) — hide it everywhere else so it can't linger stale over
            // the set list or the slammers tab.
            bool inSetDetail = _collTab == 0 && _collSetId != null;
            // Hidden before the slammers branch returns, so the search bar never stays up on that
            // tab.
            if (_collSearch != null) _collSearch.gameObject.SetActive(inSetDetail);
            if (_collTab == 1) { BuildSlammersCollectionUI(); return; }
            if (_collSetId == null) BuildSetPicker();
            else BuildSetDetail();
        }

        void CollectionBack()
        {
            if (_collTab == 0 && _collSetId != null)
            { _collSetId = null; _collFilter = 0; _collSearchText = ""; if (_collSearch != null) _collSearch.SetTextWithoutNotify(""); BuildCollectionUI(); return; }
            Show(Screen.Main);
        }

        void BuildSetPicker()
        {
            var sets = _catalogData.sets ?? System.Array.Empty<SetData>();
            // This sums copies, so 0 means nothing is owned at all.
            int totalOwned = System.Linq.Enumerable.Sum(_owned.Values);
            _collectionStatus.text = totalOwned == 0
                ? "Open packs in the SHOP (or redeem a code) to grow your collection"
                : "Tap a collection to browse it";
            // Each set card shows how many of the set's pogs are owned out of its total.
            var grid = UIKit.GridSection(_collectionContent, new Vector2(240, 150), new Vector2(16, 16));
            foreach (var set in sets)
            {
                var pogs = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(_catalogData.defs, d => d.setId == set.id));
                // Sets with no defs in the catalog get no card.
                if (pogs.Count == 0) continue;                     // skip empty sets
                // This counts distinct pogs owned, not copies; three of one pog counts as 1.
                int collected = System.Linq.Enumerable.Count(pogs, p => _owned.TryGetValue(p.id, out int c) && c > 0);
                MakeSetCard(grid, set, collected, pogs.Count);
            }
        }
    }
}
