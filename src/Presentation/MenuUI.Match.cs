/*
 * Drives which menu or match screen is visible and fills in the match HUD. Show switches panels to
 * match a single Screen value and starts any per-screen loading. Update runs every frame; it polls
 * the online client, or the practice flag, and picks the lobby, commit, HUD, round-summary or
 * results screen. It also moves round-transition state (_summarySeenRound, _summaryPending,
 * _inRoundSummary and their timers) through its steps. The matchmaking and practice starters build
 * an OnlineClient and/or OnlineMatchView, give them the shared config, catalog and art cache, and
 * hand the HUD slammer choice to both through ApplySelectedSlammer.
 */
using System.Collections;
using System.Collections.Generic;
using TorneRex.Data;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    /// <summary>Main menu and HUD, built in code on a Screen Space Overlay canvas.</summary>
    public sealed partial class MenuUI : MonoBehaviour
    {
        /// <summary>
        /// Each value maps to one panel toggled in Show. Inside this class the nested name hides
        /// UnityEngine.Screen, so the Unity type has to be fully qualified here.
        /// </summary>
        private enum Screen { Login, Main, Username, Settings, Lobby, Hud, Commit, RoundSummary, News, Results, Collection, Deck, Shop, Quests, Progression, Market, CreateListing }

        /// <summary>
        /// Update calls this every frame with the current match state. Only the lobby timestamp and
        /// the focus clearing are tied to a real change of screen. Everything else, including the
        /// Open* calls and the brief-refresh coroutines, runs again on each call.
        /// </summary>
        private void Show(Screen s)
        {
            // (re)arm the lobby wait-hint timer when Showing the lobby (entering a wager queue).
            if (_screen != s)
            {
                _screen = s;
                // Set only on an actual switch to Lobby, so per-frame Show(Screen.Lobby) calls
                // from Update do not restart the 15-second "taking longer than usual" hint timer.
                if (s == Screen.Lobby) _lobbySince = Time.unscaledTime;
                // A button keeps UGUI focus after being clicked, so Space/Enter re-clicked it
                // and re-triggered its action. Clear focus on every screen change.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            }
            // Any screen change hides the login spinner, so it never lingers after an auth attempt
            // moves the player elsewhere.
            if (_authSpinner) _authSpinner.SetActive(false);
            _pLogin.SetActive(s == Screen.Login);
            if (s == Screen.Main) UpdateMainWho();
            if (s == Screen.Settings && _settingsUserField != null)
            {
                // Shows only the part of the handle before '#': for example "rex#42" becomes
                // "rex". A handle with no '#' is shown whole, and a missing handle leaves the
                // field empty.
                _settingsUserField.text = string.IsNullOrEmpty(_myHandle)
                    ? "" : _myHandle.Split('#')[0];
                if (_settingsUserStatus != null) _settingsUserStatus.text = "";
            }
            // Panels tested with if (_pX) may not exist; Unity's object-to-bool test is false for
            // null or destroyed objects. The unguarded panels (_pLogin, _pMain, _pSettings,
            // _pLobby, _pHud, _pResults) must always be built.
            _pMain.SetActive(s == Screen.Main);
            if (_pUsername) _pUsername.SetActive(s == Screen.Username);
            _pSettings.SetActive(s == Screen.Settings);
            if (s == Screen.Settings) { UpdateInvisibleLabel(); UpdateFullscreenLabel(); }
            _pLobby.SetActive(s == Screen.Lobby);
            _pHud.SetActive(s == Screen.Hud);
            if (_pCommit) _pCommit.SetActive(s == Screen.Commit);
            if (_pRoundSummary) _pRoundSummary.SetActive(s == Screen.RoundSummary);
            if (_pNews) _pNews.SetActive(s == Screen.News);
            _pResults.SetActive(s == Screen.Results);
            if (_pCollection) _pCollection.SetActive(s == Screen.Collection);
            if (_pDeck) _pDeck.SetActive(s == Screen.Deck);
            if (_pShop) _pShop.SetActive(s == Screen.Shop);
            if (_pQuests) _pQuests.SetActive(s == Screen.Quests);
            if (_pProgression) _pProgression.SetActive(s == Screen.Progression);
            if (_pMarket) _pMarket.SetActive(s == Screen.Market);
            if (_pCreateListing) _pCreateListing.SetActive(s == Screen.CreateListing);
            // Overlays are closed once their host screen is left: redeem belongs to Collection;
            // wager, how-to and play-choose belong to Main; forfeit stays only on Hud or Commit;
            // inspect survives only on Collection and Shop.
            if (s != Screen.Collection && _pRedeem) _pRedeem.SetActive(false);
            if (s != Screen.Main && _pWager) _pWager.SetActive(false);
            if (s != Screen.Hud && s != Screen.Commit && _pForfeit) _pForfeit.SetActive(false);
            if (s != Screen.Main && _pHowTo) _pHowTo.SetActive(false);
            if (s != Screen.Main && _pPlayChoose) _pPlayChoose.SetActive(false);
            if (s != Screen.Collection && s != Screen.Shop) CloseInspect();
            RefreshDock();
            // Only one loader runs, chosen by the target screen; screens without a loader are just
            // made visible.
            if (s == Screen.Collection) OpenCollection();
            else if (s == Screen.Deck) OpenDeck();
            else if (s == Screen.Shop) OpenShop();
            else if (s == Screen.Quests) OpenQuests();
            else if (s == Screen.Progression) OpenProgression();
            else if (s == Screen.Market) OpenMarket();
            else if (s == Screen.News) OpenNews();
            else if (s == Screen.CreateListing) OpenCreateListing();
            // The quest, progress and news briefs are fetched only for a logged-in player, and
            // fresh coroutines start on every Show(Screen.Main) call.
            if (s == Screen.Main && AuthSession.LoggedIn)
            {
                StartCoroutine(RefreshQuestsBrief());
                StartCoroutine(RefreshProgressBrief());
                StartCoroutine(RefreshNewsBrief());
            }
        }

        /// <summary>
        /// Order matters here. Input and panel upkeep come first. Inspect returns early, then
        /// practice, then the online client. Within the online path the round summary and results
        /// outrank the live HUD, commit and lobby.
        /// </summary>
        private void Update()
        {
            // Fill still-empty collection tiles as their art finishes loading.
            if (_collTab == 0 && _pCollection != null && _pCollection.activeSelf) LazyTilePass();
            // The commit countdown only ticks while its panel is visible.
            if (_pCommit != null && _pCommit.activeSelf) UpdateCommitClock();
            // Press Tab to hop between the login fields.
            if (_screen == Screen.Login && Keyboard.current != null && Keyboard.current.tabKey.wasPressedThisFrame)
            {
                // Tab moves from email to password. From anywhere else, including the password
                // field, it goes back to email, so repeated presses cycle between the two.
                if (_emailField != null && _emailField.isFocused) _passwordField?.ActivateInputField();
                else _emailField?.ActivateInputField();
            }
            // Esc steps back: close an open panel first, then leave the HUD for the menu.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) HandleEscape();
            // F11 toggles exclusive fullscreen at runtime (also wired from the Settings button).
            if (Keyboard.current != null && Keyboard.current.f11Key.wasPressedThisFrame) ToggleFullscreen();
            // Stack meter and the practice log are only shown in practice.
            if (_stackRow != null) _stackRow.SetActive(_practice);
            if (_practiceLogPanel != null) _practiceLogPanel.SetActive(_practice);
            // While a tile is being inspected, all match-screen logic below is skipped. Update
            // therefore won't force the HUD or results over the inspect view.
            if (_inspecting)
            {
                TickInspect();
                return;
            }
            // The logo layout and hero animation are refreshed every frame, but only on the main
            // screen.
            if (_screen == Screen.Main)
            {
                LayoutLogo();
                TickHero();
            }
            // Practice is forced onto the HUD every frame. The turn clock is hidden, and aiming is
            // enabled only while no throw is animating. The return keeps the online polling below
            // from running.
            if (_practice)
            {
                // Practice: same HUD flow as an online match, but fully local — no server, no rewards.
                Show(Screen.Hud);
                _hudScore.text = "PRACTICE — no rewards (free play)";
                bool playingP = _view != null && _view.IsPlaying;
                _hudTurn.text = playingP ? "" : "PRACTICE";
                if (_hudClock != null) _hudClock.gameObject.SetActive(false);
                UpdateTiltReadout(!playingP);
                DriveThrowHud(!playingP);
                return;
            }
            // With no client the screen stays whatever it last was; nothing here switches it.
            if (_client == null) return; // between matches the menu shows itself (TickIdle)
            TickRoundBanner();
            // Track round transitions while playing: when the round counter advances we owe the
            // just-finished round a summary beat (score + winner) before the next one begins.
            if (!_client.IsActive && !_client.InCommit && !_client.IsOver)
            {
                _summarySeenRound = 0;
                if (_inRoundSummary) _inRoundSummary = false;
                if (_summaryPending) _summaryPending = false;
            }
            else if (!_client.IsOver)
            {
                // Worked example: the first time round 1 is seen, _summarySeenRound becomes 1.
                // When Round reads 2, _lastEndedRound=1, _summarySeenRound=2, and the summary is
                // queued 2.5s out. Round 0 is ignored.
                int r = _client.Round;
                if (r >= 1)
                {
                    if (_summarySeenRound == 0) _summarySeenRound = r;
                    else if (r > _summarySeenRound)
                    {
                        _lastEndedRound = _summarySeenRound;
                        _summarySeenRound = r;
                        _summaryPending = true;
                        _summaryShowAt = Time.unscaledTime + 2.5f; // let the slam cards finish first
                    }
                }
            }
            // Show the summary when arenas settle (or the deadline lands), keeping the game HUD up meanwhile.
            if (_summaryPending && !_client.IsOver)
            {
                // && binds tighter than ||, so this reads (view playing) || Busy. While either
                // holds, the show time keeps sliding to 1.4s past now. The summary then appears
                // 1.4s after things settle, and never before the original 2.5s delay.
                if (_view != null && _view.IsPlaying || _client.Busy) _summaryShowAt = Time.unscaledTime + 1.4f;
                if (Time.unscaledTime >= _summaryShowAt)
                {
                    // Once due, the summary gets an 8-second window. BuildRoundSummary counts it
                    // down and clears _inRoundSummary at zero.
                    _summaryPending = false;
                    _inRoundSummary = true;
                    _summaryDeadline = Time.unscaledTime + 8f;
                }
                else
                {
                    // Until the summary is due, the HUD stays up with throwing disabled, so no new
                    // throw starts under the pending summary.
                    Show(Screen.Hud);
                    DriveThrowHud(false);
                    return;
                }
            }
            // Rebuilt every frame so the countdown label stays current. Returning here holds back
            // the commit screen for the next round until the summary ends.
            if (_inRoundSummary && !_client.IsOver)
            {
                BuildRoundSummary(_lastEndedRound);
                Show(Screen.RoundSummary);
                return;
            }
            // Match end is checked before the active and commit branches. The text is reassigned
            // at the top and then appended to, so rebuilding every frame does not stack duplicate
            // lines.
            if (_client.IsOver)
            {
                bool? won = _client.WonMatch;
                _resultText.text = won == true ? "YOU WIN!" : (won == false ? "you lost" : "match over");
                string opp = string.IsNullOrEmpty(_client.OpponentName) ? "Opponent" : _client.OpponentName;
                // Only FORFEIT, TIMEOUT and COMMIT_TIMEOUT get an explanation line. Any result
                // that is not a win, including an unknown one, is worded as the player's own
                // fault.
                string reason = _client.EndReason == "FORFEIT" ? (won == true ? $"{opp} left the match" : "you left the match")
                    : _client.EndReason == "TIMEOUT" ? (won == true ? $"{opp} ran out of time" : "you ran out of time")
                    : _client.EndReason == "COMMIT_TIMEOUT" ? (won == true ? $"{opp} didn't field pogs in time" : "you didn't field pogs in time")
                    : "";
                if (reason != "") _resultText.text += $"\n<size=24><color=#e8c27a>{reason}</color></size>";
                // Pluralises turns: 1 gives "1 turn", any other count gives "turns".
                _resultText.text += $"\n<size=26><color=#cdd3dd>You {_client.ScoreYou}  :  {_client.ScoreOpp} {opp}    ·    {_client.TurnIndex} turn{(_client.TurnIndex == 1 ? "" : "s")}</color></size>";
                var rounds = _client.RoundScores;
                // Each RoundScores entry holds our pogs in x and the opponent's in y. Index i is
                // printed as round i+1.
                if (rounds != null && rounds.Count > 0)
                {
                    for (int i = 0; i < rounds.Count; i++)
                        _resultText.text += $"\n<size=22><color=#aab2c0>Round {i + 1}:  You {rounds[i].x} · {rounds[i].y} {opp}</color></size>";
                }
                if (_client.StakesMatch)
                {
                    int wn = _client.WagerNet;
                    // The sign comes from the number itself: 3 gives "+3 pogs", 0 gives "+0 pogs",
                    // -1 gives "-1 pog", -4 gives "-4 pogs".
                    _resultText.text += wn >= 0
                        ? $"\n<size=30><color=#7CE0A0>+{wn} pog{(wn == 1 ? "" : "s")}</color></size>"
                        : $"\n<size=30><color=#E08A7C>{wn} pog{(wn == -1 ? "" : "s")}</color></size>";
                }
                // _resultCoinDelta is reset to -1 while a match runs, so the coin line stays
                // hidden until a positive value arrives.
                if (_resultCoinDelta > 0) _resultText.text += $"\n<size=26><color=#f2d24a>+{_resultCoinDelta} coins</color></size>";
                if (_resultQuestsDone > 0) _resultText.text += $"\n<size=20><color=#7CE0A0>daily quest complete — claim it in QUESTS</color></size>";
                _resultText.color = won == true ? new Color(0.4f, 0.9f, 0.5f) : new Color(0.95f, 0.6f, 0.5f);
                // Grows the results label to fit the extra lines, keeping at least 90 units of
                // height.
                FitLabelHeight(_resultText, 90f);
                // _resultShown makes the celebration, the earnings coroutine and the add-opponent
                // button one-shot per match. The active and commit branches reset it to false.
                if (!_resultShown)
                {
                    _resultShown = true;
                    _view?.Celebrate(won == true);
                    StartCoroutine(ShowMatchEarnings());
                    // "Add <opponent>" — only shown in real online matches (they're a user now).
                    bool canAdd = !_practice && !string.IsNullOrEmpty(_client.OpponentName);
                    if (_resultAddBtn != null)
                    {
                        _resultAddBtn.gameObject.SetActive(canAdd);
                        _resultAddBtn.interactable = true;
                        if (canAdd && _resultAddLabel != null)
                            _resultAddLabel.text = "ADD " + Trunc(_client.OpponentName, 17);
                    }
                }
                Show(Screen.Results);
                return;
            }
            // A running match resets the results bookkeeping so the next match end starts fresh.
            if (_client.IsActive)
            {
                _resultShown = false;
                _resultCoinDelta = -1;
                _resultQuestsDone = 0;
                Show(Screen.Hud);
                string opp = string.IsNullOrEmpty(_client.OpponentName) ? "Opponent" : _client.OpponentName;
                // Example output: "Round 2/3 · You 4 : 1 Opponent · pile 12 · WAGER". The WAGER
                // tag appears only for stakes matches.
                _hudScore.text = $"Round {_client.Round}/{_client.RoundsTotal}  ·  You {_client.ScoreYou} : {_client.ScoreOpp} {opp}  ·  pile {_client.Pile}{(_client.StakesMatch ? "  ·  WAGER" : "")}";
                bool playing = _view != null && _view.IsPlaying;
                // A throw needs our turn, no request in flight and no throw animation playing.
                bool canThrow = _client.IsYourTurn && !_client.Busy && !playing;
                // Priority: a failed-throw message shows only when a retry is possible, and is
                // split by network versus other failure. Then blank while animating, then
                // "slamming…", then whose turn it is.
                _hudTurn.text = _client.ThrowFailed && canThrow ? (_client.ThrowFailedNetwork ? "couldn't reach the server — check your connection, then slam again" : "slam failed — aim & throw again")
                    : playing ? "" : _client.Busy ? "slamming…" : (_client.IsYourTurn ? "YOUR TURN" : $"{opp} is up");
                // Connection problems take over the clock line: red when the server is
                // unreachable, amber while realtime reconnects. Otherwise the turn clock runs,
                // paused while a throw plays or a request is busy.
                if (_client.ServerUnreachable) { _hudClock.gameObject.SetActive(true); _hudClock.text = "connection lost — trying to reconnect…"; _hudClock.color = new Color(0.95f, 0.35f, 0.3f); }
                else if (_client.RealtimeReconnecting) { _hudClock.gameObject.SetActive(true); _hudClock.text = "reconnecting…"; _hudClock.color = new Color(0.97f, 0.75f, 0.3f); }
                else UpdateTurnClock(playing || _client.Busy);
                UpdateTiltReadout(canThrow);
                DriveThrowHud(canThrow);
            }
            else if (_client.InCommit)
            {
                _resultShown = false;
                _resultCoinDelta = -1;
                _resultQuestsDone = 0;
                ShowCommitScreen();
            }
            else // still searching, or between matches — never leave the player on a blank black screen
            {
                // The fallback keeps a visible screen while searching. The hint is added once 15s
                // have passed since the lobby was entered.
                Show(Screen.Lobby);
                _lobbyStatus.text = "searching for a match…";
                if (Time.unscaledTime - _lobbySince > 15f)
                    _lobbyStatus.text += "\n<size=17><color=#c8b070>taking longer than usual — no opponents right now, or check your connection</color></size>";
            }
        }

        // ---------------------------------------------------------- matchmaking -----
        private void StartWagerMatch() => StartQuickMatch(wager: true);

        /// <summary>Enter a SPECIFIC match — our private invite, or our counterpart of an open listing.
        /// joinRole says which seat is ours; mode "STAKES" makes it a wager match.</summary>
        private void EnterInviteMatch(string matchId, string role, string mode)
        {
            // Ignored while a match client exists, during practice, or without a match ID.
            if (_client != null || _practice || string.IsNullOrEmpty(matchId)) return;
            StartQuickMatch(wager: mode == "STAKES", joinMatchId: matchId, joinRole: role);
        }

        /// <summary>
        /// Order matters. Settings are saved, LeaveMatch tears down any previous match, and only
        /// then are the new client and view created and wired together.
        /// </summary>
        private void StartQuickMatch(bool wager = false, string joinMatchId = null, string joinRole = null)
        {
            SaveSettings();
            LeaveMatch();
            // -1 makes TickRoundBanner treat round 1 as new, so the first round gets its banner
            // too.
            _bannerRound = -1;
            // Editor only: a WorkerClient object is created when none exists in the scene.
            if (Application.isEditor && FindAnyObjectByType<WorkerClient>() == null)
                new GameObject("TorneRex_SimWorker (auto)").AddComponent<WorkerClient>();
            var go = new GameObject("TorneRex_OnlineClient");
            _client = go.AddComponent<OnlineClient>();
            // All connection settings and the chat handler are set before Connect is called at the
            // end of this block.
            _client.autoConnect = false;
            _client.autoPlay = false;
            _client.wager = wager;
            _client.joinMatchId = joinMatchId;
            _client.joinRole = joinRole;
            _client.config = config;
            _client.handle = GameSettings.DisplayName;
            _client.serverUrl = GameSettings.ServerUrl;
            _client.ChatReceived += OnChat;
            // Chat from an earlier match is cleared before the new connection starts receiving.
            _chatLines.Clear();
            if (_chatLog != null) _chatLog.text = "";
            _client.Connect();

            var viewGo = new GameObject("TorneRex_OnlineView");
            _view = viewGo.AddComponent<OnlineMatchView>();
            _view.config = config;
            // The view reads match state through this client reference; the practice view gets
            // none.
            _view.client = _client;
            _view.catalog = _catalog;
            _view.artCache = _artCache;
            _chatRow.SetActive(true);
            // The slammer picker loads asynchronously. ApplySelectedSlammer then writes into the
            // _client and _view that already exist by this point.
            StartCoroutine(LoadHudSlammers());
            Show(Screen.Lobby);
        }

        private void StartPractice() { StartCoroutine(StartPracticeRoutine()); }

        /// <summary>
        /// Practice waits for the catalog and deck before building the view. Fetch failures are
        /// swallowed (_ =&gt; { }), so on error the deck stays empty and practice falls back to a
        /// random pile.
        /// </summary>
        private IEnumerator StartPracticeRoutine()
        {
            SaveSettings();
            LeaveMatch();
            // Practice with your actual deck: its pogs, your stack count, your slammers.
            EnsureMenuClient();
            if (_catalogData == null) yield return LoadCatalog();
            if (_deck == null || _deck.Count == 0)
            {
                // Not loaded yet — pull it (logged-in only).
                if (AuthSession.LoggedIn && _menuClient != null)
                {
                    yield return _menuClient.FetchCollection(ApplyCollection, _ => { });
                    yield return _menuClient.FetchDeck(d =>
                    {
                        _deck = new List<string>(d.pogIds ?? System.Array.Empty<string>());
                        // Non-positive limits from the server fall back to 20 pogs and 4 slammers.
                        _deckMax = d.maxSize > 0 ? d.maxSize : 20;
                        _deckSlammers = new List<string>(d.slammerIds ?? System.Array.Empty<string>());
                        _deckSlammerMax = d.maxSlammers > 0 ? d.maxSlammers : 4;
                    }, _ => { });
                }
            }
            var viewGo = new GameObject("TorneRex_PracticeView");
            _view = viewGo.AddComponent<OnlineMatchView>();
            _view.config = config;
            _view.catalog = _catalog;
            _view.artCache = _artCache;
            _view.practiceMode = true;
            _view.PracticeThrowResult += OnPracticeThrowResult;
            // This flag decides both the pile's makeup and which intro line the practice log
            // shows.
            _practiceUsesDeck = _deck != null && _deck.Count > 0;
            if (_practiceUsesDeck) _view.SetPracticeComposition(_deck.ToArray());
            // Pile size comes from the slider, rounded (11.6 becomes 12), or 12 with no slider.
            _view.SetPracticeCount(_stackSlider != null ? Mathf.RoundToInt(_stackSlider.value) : 12);
            _view.SetPracticeReduceMode(_practiceReduce);
            // Setting _practice hands control to Update's practice branch from the next frame.
            _practice = true;
            _practiceLogLines.Clear();
            _practiceThrowNum = 0;
            if (_practiceLog != null)
                _practiceLog.text = _practiceUsesDeck
                    ? $"practicing with your deck ({_deck.Count} pogs)\nthrow to start"
                    : $"no deck set — random pile\n(build + save a deck to practice with it)";
            // Chat is hidden in practice, since no online client exists.
            _chatRow.SetActive(false);
            StartCoroutine(LoadHudSlammers());
            Show(Screen.Hud);
        }

        private void ExitToMenu()
        {
            LeaveMatch();
            // Logged-out players return to Login rather than Main.
            Show(AuthSession.LoggedIn ? Screen.Main : Screen.Login);
        }

        /// <summary>
        /// The selection is reset to "standard" first, so it stays valid when logged out or when
        /// the fetch fails. Fetch errors are ignored, and an empty slammer list becomes
        /// ["standard"].
        /// </summary>
        private IEnumerator LoadHudSlammers()
        {
            ClearHudSlammers();
            if (_hudSlammerPanel) _hudSlammerPanel.SetActive(false);
            _hudSelectedSlammer = "standard";
            ApplySelectedSlammer();
            if (!AuthSession.LoggedIn) yield break;
            EnsureMenuClient();
            // The catalog is loaded if missing so the picker can show display names.
            if (_catalog == null) yield return LoadCatalog();
            List<string> ids = null;
            yield return _menuClient.FetchDeck(d => ids = new List<string>(d.slammerIds ?? System.Array.Empty<string>()),
                _ => { });
            if (ids == null || ids.Count == 0) ids = new List<string> { "standard" };
            BuildHudSlammerPicker(ids);
        }

        /// <summary>
        /// Builds one button per slammer and selects the first. The panel appears only with two or
        /// more slammers, since a single choice needs no picker. Each button's lambda captures its
        /// own id.
        /// </summary>
        private void BuildHudSlammerPicker(List<string> ids)
        {
            ClearHudSlammers();
            _hudSelectedSlammer = ids.Count > 0 ? ids[0] : "standard";
            foreach (var id in ids)
            {
                var def = _catalog?.GetSlammer(id);
                // Falls back to the raw id when the catalog has no entry for it.
                string label = def != null ? def.displayName : id;
                var sBtn = UIKit.Button(_hudSlammerRow, label, () => SelectHudSlammer(id), 40);
                var sTx = sBtn.GetComponentInChildren<Text>();
                if (sTx != null) sTx.fontSize = 18;
                _hudSlammerBtns.Add((sBtn, id));
            }
            ApplySelectedSlammer();
            RestyleHudSlammers();
            if (_hudSlammerPanel) _hudSlammerPanel.SetActive(ids.Count >= 2);
        }

        private void SelectHudSlammer(string id)
        {
            _hudSelectedSlammer = id;
            ApplySelectedSlammer();
            RestyleHudSlammers();
        }

        /// <summary>
        /// Either target may be null: practice has only a view, and the view is set after the
        /// client when a match starts.
        /// </summary>
        private void ApplySelectedSlammer()
        {
            if (_client != null) _client.SelectedSlammerId = _hudSelectedSlammer;
            if (_view != null) _view.selectedSlammerId = _hudSelectedSlammer;
        }

        private void RestyleHudSlammers()
        {
            foreach (var pair in _hudSlammerBtns)
                StyleTab(pair.btn, pair.id == _hudSelectedSlammer);
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame. The list is cleared right away, while the
        /// old buttons disappear a frame later.
        /// </summary>
        private void ClearHudSlammers()
        {
            _hudSlammerBtns.Clear();
            if (_hudSlammerRow)
                for (int i = _hudSlammerRow.childCount - 1; i >= 0; i--)
                    Destroy(_hudSlammerRow.GetChild(i).gameObject);
        }

        /// <summary>Flash a "Round N" / "Final round" banner when a new round begins (including the first).</summary>
        private void TickRoundBanner()
        {
            // Outside active play or commit r is -1, so no banner fires. A round at or past
            // RoundsTotal shows FINAL ROUND; for example, round 3 of 3.
            int r = (_client.IsActive || _client.InCommit) ? _client.Round : -1;
            if (r >= 1 && r != _bannerRound)
            {
                _bannerRound = r;
                if (_pRoundBanner != null && _roundBannerText != null)
                {
                    _roundBannerText.text = r >= _client.RoundsTotal ? "FINAL ROUND" : $"ROUND {r}";
                    _pRoundBanner.SetActive(true);
                    _bannerHideAt = Time.unscaledTime + 1.7f;
                }
            }
            // The banner hides 1.7s after it appeared, whatever the screen.
            if (_pRoundBanner != null && _pRoundBanner.activeSelf && Time.unscaledTime >= _bannerHideAt)
                _pRoundBanner.SetActive(false);
        }

        /// <summary>Grow a screen label's box to fit its text — otherwise long ledger lines / error
        /// messages clip against the next row. <paramref name="min"/> keeps short labels full height.</summary>
        private static void FitLabelHeight(Text t, float min = 60f)
        {
            if (t == null) return;
            var le = t.GetComponent<LayoutElement>();
            if (le == null) return;
            // Example with min 90: text height 40 gives max(90, 50)=90; height 200 gives 210.
            // Heights are capped at 700.
            le.preferredHeight = Mathf.Clamp(Mathf.Max(min, t.preferredHeight + 10f), min, 700f);
        }

        /// <summary>The between-round card: how many pogs each side won this round and who's leading, with a
        /// continue button + countdown that advances automatically.</summary>
        private void BuildRoundSummary(int endedRound)
        {
            // endedRound is 1-based into RoundScores. An out-of-range round or missing scores
            // shows 0 · 0.
            var rounds = _client.RoundScores;
            int y = 0, o = 0;
            if (rounds != null && (endedRound - 1) >= 0 && (endedRound - 1) < rounds.Count)
            { y = rounds[endedRound - 1].x; o = rounds[endedRound - 1].y; }
            string opp = string.IsNullOrEmpty(_client.OpponentName) ? "Opponent" : _client.OpponentName;
            if (_roundSummaryTitle != null) _roundSummaryTitle.text = $"ROUND {endedRound} COMPLETE";
            int my = _client.ScoreYou, op = _client.ScoreOpp;
            string leadLine = my > op ? $"<color=#7CE0A0>YOU LEAD {my}–{op}</color>"
                : my < op ? $"<color=#E08A7C>{opp} LEADS {op}–{my}</color>" : $"TIED {my}–{op}";
            // Example: ending round 2 of 3 gives 3 >= 3, so the final-round note is added.
            bool finalNext = endedRound + 1 >= _client.RoundsTotal;
            if (_roundSummaryText != null)
                _roundSummaryText.text =
                    $"<size=40>You {y}  ·  {o} {opp}</size>\n" +
                    $"<size=22><color=#cdd3dd>pogs won this round</color></size>\n\n" +
                    $"<size=30>{leadLine}</size>" +
                    (finalNext ? "\n<size=22><color=#f2d24a>FINAL ROUND NEXT — pogs are fielded automatically</color></size>" : "");
            FitLabelHeight(_roundSummaryText, 90f);
            // CeilToInt rounds up, so 7.2s left shows 8. At zero the flag clears, and the next
            // Update moves on to commit or the HUD.
            int secs = Mathf.CeilToInt(_summaryDeadline - Time.unscaledTime);
            if (_roundSummaryBtnText != null) _roundSummaryBtnText.text = $"CONTINUE ({Mathf.Max(0, secs)})";
            if (secs <= 0) _inRoundSummary = false; // auto-advance to the next turn
        }

        /// <summary>
        /// Sums the per-pog quantities picked for a stakes round.
        /// </summary>
        private int CommitTotal()
        {
            int t = 0;
            foreach (var v in _commitQty.Values) t += v;
            return t;
        }

        /// <summary>Swap to the stacking screen for the next round. Builds the rows once per round;
        /// then it just keeps status/button/clock current while waiting.</summary>
        private void ShowCommitScreen()
        {
            Show(Screen.Commit);
            int r = _client.Round;
            bool casual = !_client.StakesMatch; // casual games: just pick how many pogs to field
            // Rows are rebuilt only when the round changes. Later frames just refresh status,
            // button and count, and the per-round picks and sent flag are reset here.
            if (_commitBuiltRound != r)
            {
                _commitBuiltRound = r;
                _commitSent = false;
                _commitQty.Clear();
                if (casual)
                {
                    // Defaults to 3 pogs, lowered to MaxCasual when that is smaller; for example,
                    // MaxCasual 2 gives 2.
                    _commitCasualN = Mathf.Clamp(3, 1, _client.MaxCasual);
                    BuildCasualPicker();
                }
                else BuildCommitRows(_client.YourRemainingDefs, _client.YourRemainingCounts);
                if (_commitTitle != null) _commitTitle.text = $"ROUND {r} of {_client.RoundsTotal}";
            }
            int total = casual ? _commitCasualN : CommitTotal();
            // both picked → the sim starts (caller flips us to Hud within ~a second; nothing to do here)
            string opp = string.IsNullOrEmpty(_client.OpponentName) ? "your opponent" : _client.OpponentName;
            // The local sent flag locks the button right after sending, before the server confirms
            // YourCommitted.
            if (_client.YourCommitted || _commitSent)
            {
                if (_commitStatus != null) _commitStatus.text = _client.OppCommitted ? "both ready — starting round…" : $"matched vs {opp} — waiting for them…";
                if (_commitBtn != null) _commitBtn.interactable = false;
                if (_commitBtnLabel != null) _commitBtnLabel.text = "FIELDED ✓";
            }
            else
            {
                string oppReady = _client.OppCommitted ? $"   ·   <color=#7CE0A0>✓ {opp} is ready</color>" : "   ·   " + opp + " is picking…";
                if (_commitStatus != null)
                    _commitStatus.text = casual
                        ? $"<b>Matched vs {opp}!</b>\nHow many pogs do you bring into this round?" + oppReady
                        : $"<b>Matched vs {opp}!</b>\n<color=#f2b04a>Real pogs — you lose any your opponent flips over.</color>\nUse −/+ to field pogs from your deck." + oppReady;
                // Fielding zero pogs is blocked by disabling the button.
                if (_commitBtn != null) _commitBtn.interactable = total > 0;
                if (_commitBtnLabel != null) _commitBtnLabel.text = total > 0 ? $"FIELD {total} POG{(total == 1 ? "" : "S")}" : "FIELD AT LEAST ONE";
            }
            if (_commitCount != null)
            {
                if (casual)
                    _commitCount.text = $"auto-fields a random number if you don't pick in time   ·   picks are final";
                else
                {
                    int maxC = _client.YourMaxCommit;
                    // A positive cap other than int.MaxValue is shown as a limit; int.MaxValue
                    // counts as uncapped. Before the final round the note reminds the player to
                    // keep at least one pog for each later round.
                    string maxLine = maxC > 0 && maxC < int.MaxValue
                        ? $"fielding {total} of up to {maxC} this round"
                            + (_client.Round < _client.RoundsTotal ? "   ·   keep ≥1 for each later round" : "")
                        : $"fielding {total} pog{(total == 1 ? "" : "s")} this round";
                    _commitCount.text = maxLine + "   ·   picks are final once fielded";
                }
            }
            // The casual count label mirrors _commitCasualN every frame, so it stays in sync with
            // the − and + picks.
            if (_casualNLabel != null) _casualNLabel.text = _commitCasualN.ToString();
        }
    }
}
