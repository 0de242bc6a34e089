/*
 * Connects a Unity scene to a match server. Start can turn on autoplay from the command line and
 * then calls Connect, which waits an optional delay and runs Boot: Boot fetches the account
 * through /me, joins a given match or queues for one, opens a realtime socket and starts a polling
 * loop. Socket "state" messages and HTTP polls both replace the cached _state, reset the failure
 * counter and feed TrackRounds, and the read-only properties are all derived from that cache. Turn
 * recordings can arrive by socket, in the throw response or through poll recovery, and TryPlayTurn
 * plays each turn index at most once. A second socket's social and trade messages are re-raised as
 * C# events, and the remaining public coroutines each wrap one HTTP call made through Do, which
 * adds the bearer token and raises SessionExpired on a 401.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using TorneRex.Core;
using TorneRex.Presentation;

namespace TorneRex.Sim
{
    /// <summary>
    /// Multiplayer client. It talks to the match server over HTTP and a realtime socket,
    /// commits per-round lineups, submits throws and plays back the server's recordings.
    /// </summary>
    public sealed class OnlineClient : MonoBehaviour
    {
        /// <summary>
        /// Prefixed directly onto every request path in Do and passed to both realtime connections;
        /// all paths begin with "/", so a trailing slash here would produce a double slash.
        /// </summary>
        public string serverUrl = "http://localhost:5099";
        /// <summary>
        /// Replaced by the server's handle once /me succeeds in Boot.
        /// </summary>
        public string handle = "player";
        /// <summary>
        /// When true, Start calls Connect as soon as the component starts.
        /// </summary>
        public bool autoConnect = true;
        /// <summary>The slammer def to use when submitting throws.</summary>
        public string SelectedSlammerId = "standard";
        /// <summary>
        /// Used only for automatic throws with no pending ThrowSpec; it is clamped to 0..1 before
        /// it is sent.
        /// </summary>
        public float power = 1f;
        /// <summary>
        /// Position used for the board, the stone platform and recording playback.
        /// </summary>
        public Vector3 playbackCenter = Vector3.zero;
        /// <summary>Draw the board and play recordings with the built-in presentation.</summary>
        public bool useBuiltinPlayback = true;
        /// <summary>
        /// Mirrors the last status string received; RequeueLoop keeps re-queueing only while it
        /// reads "OPEN", and MatchStatus falls back to it before any state has arrived.
        /// </summary>
        public string Status = "connecting…";
        /// <summary>
        /// Also switched on by a "-autoplay" command-line argument; when set, PollLoop throws
        /// automatically once for each new turn of yours.
        /// </summary>
        public bool autoPlay;
        /// <summary>
        /// Selects which queue endpoint MatchEndpoint returns.
        /// </summary>
        public bool wager;
        /// <summary>
        /// When non-empty, Boot skips queueing, takes this id and joinRole as given, and does not
        /// start RequeueLoop.
        /// </summary>
        public string joinMatchId;
        public string joinRole;
        /// <summary>
        /// Seconds BootDelayed waits before running Boot; zero or less means no wait.
        /// </summary>
        public float startDelay;

        /// <summary>
        /// Raised for every recording that reaches PlayRecording, before any built-in playback,
        /// with the seed taken when the turn was requested.
        /// </summary>
        public event Action<SlamRecording, int> RecordingReady; // recording, seed

        /// <summary>
        /// Highest turn index already played, or -1 when none has been; it only increases, and
        /// while it is -1 PollLoop keeps drawing the standing pile.
        /// </summary>
        int _lastPlayedTurn = -1;
        /// <summary>
        /// Turn index of the most recent throw attempt; it blocks a second throw for the same turn
        /// and is reset to -1 when that throw fails.
        /// </summary>
        int _lastThrownTurn = -1;
        /// <summary>
        /// Filled from a SandboxController in the scene when left unassigned.
        /// </summary>
        public TorneRex.Data.GameConfig config;

        // Cached from the last state poll
        StateResp _state;
        /// <summary>
        /// True for the whole of ThrowRoutine; while set, new throws are refused and PollLoop skips
        /// recording recovery.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Set by SubmitThrow and consumed by the ThrowRoutine it starts; null means the throw is
        /// built from the power slider.
        /// </summary>
        private ThrowSpec? _pendingSpec;
        /// <summary>
        /// Consecutive failed state polls; a successful poll or any socket state message resets it,
        /// and ServerUnreachable trips at 3.
        /// </summary>
        int _pollFails;

        /// <summary>
        /// Shared by every instance; after 35 seconds a request is cancelled, and Do reports it as
        /// a network failure with a null body.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(35) };

        /// <summary>
        /// Set from /me in Boot; it is sent in throw and commit bodies and compared with the winner
        /// to compute WonMatch.
        /// </summary>
        public string AccountId;
        public string MatchId;
        /// <summary>
        /// Compared with "A" to pick side-specific state fields; any other value reads as side B.
        /// </summary>
        public string Role;

        /// <summary>
        /// Both created lazily on first use and then reused for the rest of the session.
        /// </summary>
        SlamPlayback _playback;
        BoardView _board;
        /// <summary>
        /// Match socket opened in Boot; _social is a separate socket for social and trade events,
        /// opened by EnsureSocialChannel.
        /// </summary>
        RealtimeConnection _rt;
        RealtimeConnection _social;
        // Round-score tracking for the two-tone bar (diff of cumulative scores at round boundaries).
        string _rMatch;
        /// <summary>
        /// Starts at the match's first reported round, never below 1.
        /// </summary>
        int _rCur;                      // round currently being accumulated (1-based)
        int _rStartYou, _rStartOpp;     // cumulative scores at the start of it
        /// <summary>
        /// One entry per finished round: x is your points in that round and y is the opponent's.
        /// </summary>
        readonly System.Collections.Generic.List<UnityEngine.Vector2Int> _roundScores = new();

        public event Action<string, string> ChatReceived; // from, text
        public event Action SocialChanged;                // friends / presence / inbox changed
        public event Action<string, string, string> MatchInviteReceived; // id, fromHandle, mode
        public event Action<string> MatchInviteDeclined;                 // byHandle
        public event Action<string, string, string> MatchStarting;       // matchId, role, mode
        public event Action<string, string, string> DirectMessageReceived; // fromId, fromHandle, text
        public event Action<string> FriendRequestReceived;                // fromHandle
        // Trades.
        public event Action<string, string> TradeInviteReceived;          // id, fromHandle
        public event Action<string> TradeStarting;                        // id
        public event Action<TradeStateMsg> TradeStateUpdated;
        public event Action<string> TradeConfirmed;                       // id
        public event Action<string> TradeEnded;                           // id
        public event Action<string> TradeError;
        public event Action ListingSold; // your marketplace listing sold — currency may have changed

        /// <summary>
        /// Does nothing when a social socket already exists or nobody is signed in, so calling it
        /// repeatedly opens at most one socket.
        /// </summary>
        public void EnsureSocialChannel()
        {
            if (_social != null || !AuthSession.LoggedIn) return;
            _social = gameObject.AddComponent<RealtimeConnection>();
            _social.Connect(serverUrl, AuthSession.AccessToken, OnSocialMessage);
        }

        public bool SocialConnected => _social != null && _social.Connected;
        public bool RealtimeReconnecting => _rt != null && _rt.Reconnecting;

        /// <summary>
        /// Clearing the field after Destroy lets a later EnsureSocialChannel open a fresh socket.
        /// </summary>
        public void CloseSocialChannel()
        {
            if (_social == null) return;
            Destroy(_social);
            _social = null;
        }

        /// <summary>
        /// Dispatches social-socket messages by their "type" field; unknown types are ignored, and
        /// friend requests, direct messages and match invites also raise SocialChanged so lists can
        /// refresh, whereas trade and match_start messages do not.
        /// </summary>
        void OnSocialMessage(string json)
        {
            string type = null;
            // Peeks at the type only; a message that fails to parse leaves type null and matches
            // no branch.
            try { type = JsonUtility.FromJson<WsPeek>(json)?.type; } catch { }
            if (type == "friend_request")
            {
                var f = JsonUtility.FromJson<FriendEventWire>(json);
                FriendRequestReceived?.Invoke(f.fromHandle);
                SocialChanged?.Invoke();
            }
            else if (type is "friend_update" or "presence" or "invite_cancelled")
            {
                SocialChanged?.Invoke();
            }
            else if (type is "dm")
            {
                var d = JsonUtility.FromJson<DmWire>(json);
                DirectMessageReceived?.Invoke(d.fromId, d.fromHandle, d.text);
                SocialChanged?.Invoke();
            }
            else if (type is "invite")
            {
                var iw = JsonUtility.FromJson<InviteWire>(json);
                MatchInviteReceived?.Invoke(iw.id, iw.fromHandle, iw.mode);
                SocialChanged?.Invoke();
            }
            else if (type is "invite_declined")
            {
                // Reuses InviteWire, but only its byHandle field is read.
                var iw = JsonUtility.FromJson<InviteWire>(json);
                MatchInviteDeclined?.Invoke(iw.byHandle);
            }
            else if (type is "match_start")
            {
                var ms = JsonUtility.FromJson<MatchStartWire>(json);
                MatchStarting?.Invoke(ms.matchId, ms.role, ms.mode);
            }
            else if (type is "trade_invite")
            {
                var w = JsonUtility.FromJson<TradeInviteWire>(json);
                TradeInviteReceived?.Invoke(w.id, w.fromHandle);
            }
            else if (type is "trade_start")
            {
                var w = JsonUtility.FromJson<TradeIdWire>(json);
                TradeStarting?.Invoke(w.id);
            }
            else if (type is "trade_state")
            {
                var w = JsonUtility.FromJson<TradeStateMsg>(json);
                TradeStateUpdated?.Invoke(w);
            }
            else if (type is "trade_confirmed")
            {
                var w = JsonUtility.FromJson<TradeIdWire>(json);
                TradeConfirmed?.Invoke(w.id);
            }
            else if (type is "trade_cancelled")
            {
                var w = JsonUtility.FromJson<TradeIdWire>(json);
                TradeEnded?.Invoke(w.id);
            }
            else if (type is "trade_error")
            {
                // Read through TradeIdWire, but only its message field is passed on.
                var w = JsonUtility.FromJson<TradeIdWire>(json);
                TradeError?.Invoke(w.message);
            }
            else if (type is "listing_sold")
            {
                ListingSold?.Invoke();
            }
        }

        /// <summary>
        /// True once a match id is known; it says nothing about whether a socket is connected.
        /// </summary>
        public bool Connected => !string.IsNullOrEmpty(MatchId);
        /// <summary>
        /// Server status once a state has arrived, otherwise the local Status text.
        /// </summary>
        public string MatchStatus => _state?.status ?? Status;
        public bool IsActive => _state != null && _state.status == "ACTIVE";
        public bool IsYourTurn => _state != null && _state.status == "ACTIVE" && _state.isYourTurn;
        public bool IsOver => _state != null && _state.status == "DONE";
        public bool Busy => _busy;
        public int Pile => _state?.pile ?? 0;
        public int Round => _state?.round ?? 0;
        /// <summary>
        /// Defaults to 3 when there is no state yet or the server reports 0 or less.
        /// </summary>
        public int RoundsTotal => (_state != null && _state.roundsTotal > 0) ? _state.roundsTotal : 3;
        // ---- Simultaneous rounds (commit phase) ----
        public bool InCommit => _state != null && _state.status == "COMMIT";
        public bool YourCommitted => _state != null && _state.yourCommitted;
        public bool OppCommitted => _state != null && _state.oppCommitted;
        public bool RoundAuto => _state != null && _state.roundAuto;
        /// <summary>
        /// Empty arrays instead of null before any state, so callers can iterate without checks.
        /// </summary>
        public string[] YourRemainingDefs => _state?.yourRemainingDefs ?? Array.Empty<string>();
        public int[] YourRemainingCounts => _state?.yourRemainingCounts ?? Array.Empty<int>();
        public int YourMaxCommit => _state?.yourMaxCommit ?? 0;
        /// <summary>
        /// Defaults to 6 when there is no state yet or the server reports 0 or less.
        /// </summary>
        public int MaxCasual => _state != null && _state.maxCasual > 0 ? _state.maxCasual : 6;
        public int PileSeed => _state?.pileSeed ?? 0;
        public string[] PileDefIds => _state?.pileDefIds;
        public int TurnIndex => _state?.turnIndex ?? 0;
        /// <summary>
        /// Your score is scoreA when Role is "A", otherwise scoreB; ScoreOpp takes the other side.
        /// </summary>
        public int ScoreYou => _state != null ? (Role == "A" ? _state.scoreA : _state.scoreB) : 0;
        public int ScoreOpp => _state != null ? (Role == "A" ? _state.scoreB : _state.scoreA) : 0;
        public string OpponentName => _state != null ? (Role == "A" ? _state.playerBName : _state.playerAName) ?? "" : "";
        /// <summary>
        /// Null until the match is DONE with a non-empty winner, then true when that winner equals
        /// AccountId.
        /// </summary>
        public bool? WonMatch => IsOver && !string.IsNullOrEmpty(_state.winner) ? _state.winner == AccountId : null;
        public string EndReason => _state?.endReason ?? "";
        public bool StakesMatch => _state != null && _state.mode == "STAKES";
        public int WagerAnte => _state?.wagerAnte ?? 0;
        public int TurnSecondsRemaining => _state?.turnSecondsRemaining ?? 0;
        /// <summary>
        /// Only in STAKES matches: for example a score of 7 with an ante of 4 gives 3; in any other
        /// mode it is 0.
        /// </summary>
        public int WagerNet => StakesMatch ? ScoreYou - _state.wagerAnte : 0;
        public IReadOnlyList<Vector2Int> RoundScores => _roundScores;

        /// <summary>
        /// Turns cumulative scores into per-round scores. A new MatchId clears the list and starts
        /// at round max(1, round) with 0/0 baselines. Whenever the reported round passes _rCur, the
        /// score gained since the last baseline is appended. Example: baselines 0/0 in round 1,
        /// then a round 2 state with 5/3 appends (5,3) and moves the baselines to 5/3. If round 3
        /// arrives directly from round 1 with 9/4, the loop appends (9,4) and then (0,0).
        /// </summary>
        void TrackRounds()
        {
            if (_state == null || string.IsNullOrEmpty(MatchId)) return;
            if (_rMatch != MatchId) { _rMatch = MatchId; _roundScores.Clear(); _rStartYou = 0; _rStartOpp = 0; _rCur = Mathf.Max(1, _state.round); }
            int you = ScoreYou, opp = ScoreOpp;
            while (_state.round > _rCur)
            {
                _roundScores.Add(new Vector2Int(you - _rStartYou, opp - _rStartOpp));
                _rStartYou = you; _rStartOpp = opp; _rCur++;
            }
            // The final round has no later round to close it, so it is appended on DONE; the count
            // check keeps repeated DONE states from adding it again.
            if (_state.status == "DONE" && _roundScores.Count < _rCur)
                _roundScores.Add(new Vector2Int(you - _rStartYou, opp - _rStartOpp));
        }

        /// <summary>Wager queue when wagering, otherwise the casual quick match.</summary>
        private string MatchEndpoint => wager ? "/wager" : "/quickmatch?stake=4";

        void Start()
        {
            Application.runInBackground = true; // keep polling when the window is unfocused
            // Borrows the sandbox's config when none was assigned in the inspector.
            if (config == null)
            {
                var sand = FindAnyObjectByType<TorneRex.Gameplay.SandboxController>();
                if (sand != null) config = sand.config;
            }
            // Checked only when autoPlay is not already on, and the first "-autoplay" found is
            // enough.
            if (!autoPlay)
                foreach (var a in Environment.GetCommandLineArgs())
                    if (a == "-autoplay") { autoPlay = true; break; }
            if (autoConnect) Connect();
        }

        /// <summary>
        /// Returns immediately; progress shows up later in Status, MatchId and Role.
        /// </summary>
        public void Connect()
        {
            Debug.Log($"[TorneRex][Online] connecting to {serverUrl} as {handle} (autoPlay={autoPlay})");
            StartCoroutine(BootDelayed());
        }

        /// <summary>Waits startDelay seconds (if any), then boots.</summary>
        System.Collections.IEnumerator BootDelayed()
        {
            if (startDelay > 0f)
                yield return new WaitForSeconds(startDelay);
            yield return Boot();
        }

        /// <summary>
        /// The order matters: AccountId must be known before throws or commits are sent, and
        /// MatchId must be set before PollLoop starts, because PollLoop ends at once when MatchId
        /// is empty. If queueing fails, the sockets still open but polling stops right away.
        /// </summary>
        IEnumerator Boot()
        {
            if (!AuthSession.LoggedIn)
            {
                Status = "not signed in";
                Debug.LogWarning("[TorneRex][Online] no auth token");
                yield break;
            }
            // Fetch the signed-in account
            yield return Get("/me", t =>
            {
                var me = JsonUtility.FromJson<MeResp>(t);
                AccountId = me.accountId;
                // Role temporarily takes the handle too; the join or queue branch below overwrites
                // it.
                Role = handle = me.handle;
            });
            if (string.IsNullOrEmpty(AccountId))
            {
                Status = "sign-in expired";
                Debug.LogWarning("[TorneRex][Online] /me failed (token expired?)");
                yield break;
            }
            Debug.Log($"[TorneRex][Online] signed in: {AccountId} ({handle})");
            // Join the given match if there is one, otherwise queue.
            if (!string.IsNullOrEmpty(joinMatchId))
            {
                // A joined match is assumed ACTIVE until the first state update replaces that.
                MatchId = joinMatchId; Role = joinRole; Status = "ACTIVE";
            }
            else
            {
                yield return Post(MatchEndpoint, null,
                    t => { var r = JsonUtility.FromJson<QuickResp>(t); MatchId = r.matchId; Role = r.role; Status = r.status; });
            }
            Debug.Log($"[TorneRex][Online] role={Role} match={MatchId} status={Status}");
            // The match socket opens only after the match is known; its messages go to
            // OnWsMessage.
            _rt = gameObject.AddComponent<RealtimeConnection>();
            _rt.Connect(serverUrl, AuthSession.AccessToken, OnWsMessage);
            StartCoroutine(PollLoop()); // light safety-net poll alongside the realtime socket
            if (string.IsNullOrEmpty(joinMatchId))
                StartCoroutine(RequeueLoop()); // only our own auto-queue re-posts (joined matches stand)
        }

        /// <summary>
        /// Keeps re-posting to the queue while Status is "OPEN". A response is adopted only when it
        /// carries a matchId, and the loop stops as soon as Status changes, whether a response
        /// here, a poll or a socket state changed it.
        /// </summary>
        IEnumerator RequeueLoop()
        {
            // while we're just waiting (OPEN), re-post to the queue every 3 seconds
            while (Status == "OPEN")
            {
                yield return new WaitForSeconds(3f);
                if (Status != "OPEN") yield break;
                yield return Post(MatchEndpoint, null,
                    t => { var r = JsonUtility.FromJson<QuickResp>(t); if (r != null && !string.IsNullOrEmpty(r.matchId)) { MatchId = r.matchId; Role = r.role; Status = r.status; } });
            }
        }

        /// <summary>
        /// An empty id is ignored, and the server's reply is discarded.
        /// </summary>
        public IEnumerator LeaveServer(string matchId)
        {
            if (string.IsNullOrEmpty(matchId)) yield break;
            yield return Post($"/matches/{matchId}/leave", null, _ => { });
        }

        /// <summary>
        /// A "state" message replaces the cache exactly as a poll does; chat is forwarded, and
        /// recordings go through the same dedupe as every other source.
        /// </summary>
        void OnWsMessage(string json)
        {
            string type = null;
            try { type = JsonUtility.FromJson<WsPeek>(json)?.type; } catch { }
            if (type == "state")
            {
                // A pushed state also proves the server is reachable, so the poll-failure count
                // resets.
                _pollFails = 0;
                _state = JsonUtility.FromJson<StateResp>(json);
                Status = _state.status;
                TrackRounds();
            }
            else if (type == "chat")
            {
                var c = JsonUtility.FromJson<ChatWire>(json);
                ChatReceived?.Invoke(c.from, c.text);
            }
            else if (type == "recording")
            {
                var rr = JsonUtility.FromJson<RecResp>(json);
                TryPlayTurn(rr.turnIndex, rr.seed, rr.recordingJson);
            }
        }

        /// <summary>
        /// Plays a turn only when its index is above the last one played. Example: with
        /// _lastPlayedTurn at 4, a socket push for turn 5 plays, and the later poll recovery of
        /// turn 5 is ignored. An empty recording does not advance the counter, so another source
        /// can still deliver that turn.
        /// </summary>
        void TryPlayTurn(int turnIndex, int seed, string recJson)
        {
            if (turnIndex <= _lastPlayedTurn || string.IsNullOrEmpty(recJson)) return;
            _lastPlayedTurn = turnIndex;
            PlayRecording(recJson, seed);
        }

        public void SendChat(string text)
        {
            // Silently dropped when there is no match socket, the text is blank or no match is
            // known.
            if (_rt == null || string.IsNullOrWhiteSpace(text) || string.IsNullOrEmpty(MatchId)) return;
            _rt.Send(JsonUtility.ToJson(new ChatOut { matchId = MatchId, text = text }));
        }

        /// <summary>
        /// Trips after three consecutive failed polls; the next good poll or socket state clears
        /// it.
        /// </summary>
        public bool ServerUnreachable => _pollFails >= 3;

        /// <summary>
        /// Runs while MatchId is set. Each pass polls state, draws the standing pile before the
        /// first turn, recovers any missed recording, autoplays if it is your turn, then waits 2
        /// seconds when the socket is connected or 0.5 seconds when it is not.
        /// </summary>
        IEnumerator PollLoop()
        {
            while (!string.IsNullOrEmpty(MatchId))
            {
                // keep state fresh for latency/fallback
                yield return Send(HttpMethod.Get, $"/matches/{MatchId}/state", null, (ok, t) =>
                {
                    if (ok) { _pollFails = 0; _state = JsonUtility.FromJson<StateResp>(t); Status = _state.status; TrackRounds(); }
                    else _pollFails++;
                });

                // Standing pile before any turn has played — draw it.
                if (useBuiltinPlayback && _state != null && _state.status == "ACTIVE" && _lastPlayedTurn < 0)
                    EnsureBoard().ShowStanding(_state.pile);

                // Fallback recording recovery — the socket normally pushes these.
                if (_state != null && !_busy && _state.lastCommittedTurn > _lastPlayedTurn)
                {
                    // Captured so the callback plays the index that was requested, even if _state
                    // is replaced while the request waits.
                    int ti = _state.lastCommittedTurn;
                    yield return Get($"/matches/{MatchId}/turns/{ti}/recording",
                        t => { var rr = JsonUtility.FromJson<RecResp>(t); TryPlayTurn(ti, rr.seed, rr.recordingJson); });
                }

                // Autoplay: throw automatically when it's my turn.
                if (_state != null && _state.status == "ACTIVE" && _state.isYourTurn && !_busy
                    && autoPlay && _state.turnIndex != _lastThrownTurn)
                    yield return ThrowRoutine();

                yield return new WaitForSeconds(_rt != null && _rt.Connected ? 2f : 0.5f);
            }
        }

        /// <summary>
        /// Set when a throw request fails and cleared when the next throw starts;
        /// ThrowFailedNetwork further says no HTTP response came back.
        /// </summary>
        public bool ThrowFailed { get; private set; }
        public bool ThrowFailedNetwork { get; private set; }

        /// <summary>
        /// Turn index and pile seed are captured before the request, because socket messages may
        /// replace _state while it waits. _lastThrownTurn is set up front so SubmitThrow,
        /// RequestThrow and autoplay all refuse a second throw for this turn while this one is
        /// outstanding.
        /// </summary>
        IEnumerator ThrowRoutine()
        {
            _busy = true;
            ThrowFailed = false;
            ThrowFailedNetwork = false;
            int ti = _state.turnIndex;
            int seed = _state.pileSeed;
            _lastThrownTurn = ti;
            WireThrowInput inp;
            string body;
            // A spec from SubmitThrow carries the manual swing; otherwise a straight throw along
            // +Z at the slider power is sent.
            if (_pendingSpec is ThrowSpec spec)
            {
                inp = ToWire(in spec);
            }
            else
            {
                // auto throw (no manual swing this round) — use the power slider
                inp = new WireThrowInput
                {
                    power = Mathf.Clamp01(power),
                    angleDeg = 0,
                    adx = 0, ady = 0, adz = 1,
                    coffx = 0, coffy = 0, curl = 0, spinHorizontal = false
                };
            }
            // Cleared whatever happens, so a manual spec is never reused on a later turn, even
            // after a failed send.
            _pendingSpec = null;
            // Each attempt gets a new random nonce; an empty slammer choice falls back to
            // "standard".
            body = JsonUtility.ToJson(new WireThrowReq { accountId = AccountId, turnIndex = ti, clientNonce = Guid.NewGuid().ToString(), input = inp,
                slammerDefId = string.IsNullOrEmpty(SelectedSlammerId) ? "standard" : SelectedSlammerId });
            bool ok = false; string failBody = "";
            yield return Do(HttpMethod.Post, $"/matches/{MatchId}/throw", body, (s, t) =>
            {
                ok = s; if (!s) failBody = t;
                // The recording from the response plays at once with the seed captured above, so
                // the copy the socket pushes for the same turn is ignored.
                if (s) { var tr = JsonUtility.FromJson<ThrowResp>(t); TryPlayTurn(ti, seed, tr.recordingJson); }
            });
            if (!ok)
            {
                ThrowFailed = true;
                // a null body means the request never reached the server (vs. an HTTP error)
                ThrowFailedNetwork = failBody == null;
                // so the next poll re-arms autoplay and retries on the server's current turn
                if (_lastThrownTurn == ti) _lastThrownTurn = -1;
                Debug.LogWarning($"[TorneRex][Online] throw failed — re-armed for retry");
            }
            // Reached on both success and failure, so a failed throw never leaves the client stuck
            // busy.
            _busy = false;
        }

        /// <summary>
        /// Commit sends explicit items with count 0, and CommitCount sends an empty item list with
        /// a count.
        /// </summary>
        public void Commit(string[] items, System.Action<bool> done) => StartCoroutine(CommitRoutine(items, 0, done));
        public void CommitCount(int count, System.Action<bool> done) => StartCoroutine(CommitRoutine(null, count, done));

        /// <summary>
        /// done gets true only for a 2xx response; the response body is not read.
        /// </summary>
        IEnumerator CommitRoutine(string[] items, int count, System.Action<bool> done)
        {
            var body = JsonUtility.ToJson(new WireCommitReq { accountId = AccountId, items = items ?? Array.Empty<string>(), count = count });
            bool ok = false;
            yield return Do(HttpMethod.Post, $"/matches/{MatchId}/commit", body, (s, t) => { ok = s; });
            done?.Invoke(ok);
        }

        // Maps a ThrowSpec to its wire form.
        static WireThrowInput ToWire(in ThrowSpec s) => new WireThrowInput
        {
            power = Mathf.Clamp01(s.power),
            angleDeg = s.launchAngleDeg,
            adx = s.aimDir.x, ady = s.aimDir.y, adz = s.aimDir.z,
            coffx = s.clickOffset.x, coffy = s.clickOffset.y,
            curl = s.curlInput, spinHorizontal = s.spinIsHorizontal,
            tilt = s.slammerTiltDeg,
            lpx = s.launchPoint.x, lpy = s.launchPoint.y, lpz = s.launchPoint.z
        };

        /// <summary>
        /// Raises RecordingReady first so other presentation can react, then, with built-in
        /// playback, hides the standing board and plays the recording on one reused SlamPlayback.
        /// </summary>
        void PlayRecording(string recJson, int seed)
        {
            if (string.IsNullOrEmpty(recJson)) return;
            var rec = JsonUtility.FromJson<SlamRecording>(recJson);
            RecordingReady?.Invoke(rec, seed); // game may host its own presentation
            if (!useBuiltinPlayback) return;
            if (_board != null) _board.Hide();
            if (_playback == null)
                _playback = new GameObject("OnlinePlayback").AddComponent<SlamPlayback>();
            _playback.Play(rec, playbackCenter);
        }

        /// <summary>
        /// Creates the board and a stone platform together the first time, keyed on _board, and
        /// returns the existing board after that.
        /// </summary>
        BoardView EnsureBoard()
        {
            if (_board == null)
            {
                _board = new GameObject("OnlineBoard").AddComponent<BoardView>();
                _board.Configure(playbackCenter, 0f, 0f);
                new GameObject("StonePlatform").AddComponent<PlatformView>().Place(playbackCenter, playbackCenter.y);
            }
            return _board;
        }

        /// <summary>Submits a locally built throw spec for the current turn.</summary>
        /// <param name="spec">The fully-built ThrowSpec (aim, angle, spin, power, slammer tilt).</param>
        public void SubmitThrow(ThrowSpec spec)
        {
            if (_busy || _state == null || !_state.isYourTurn || _state.turnIndex == _lastThrownTurn)
                return;
            _pendingSpec = spec;
            StartCoroutine(ThrowRoutine());
        }

        /// <summary>
        /// Same guards as SubmitThrow, but with no spec the throw uses the power field.
        /// </summary>
        public void RequestThrow()
        {
            if (_busy || _state == null || !_state.isYourTurn || _state.turnIndex == _lastThrownTurn)
                return;
            StartCoroutine(ThrowRoutine());
        }

        /// <summary>
        /// Stores the clamped power, so later automatic throws use it too.
        /// </summary>
        public void RequestThrow(float p) { power = Mathf.Clamp01(p); RequestThrow(); }

        /// <summary>
        /// Builds a new message for each call. JSON content is attached only when a body is given
        /// (Post passes "" rather than null), and the bearer token is added while a session exists.
        /// </summary>
        static HttpRequestMessage Req(HttpMethod method, string url, string bodyJson = null)
        {
            var req = new HttpRequestMessage(method, url);
            if (bodyJson != null) req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            if (AuthSession.LoggedIn) req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AuthSession.AccessToken);
            return req;
        }

        // Raised when the server rejects our token (401) — so the lobby can fall back to login.
        public static event System.Action SessionExpired;

        /// <summary>
        /// Waits on the send task one frame at a time. A fault, cancellation or timeout calls
        /// done(false, null), and that null body is how callers tell a network failure apart.
        /// Otherwise the body is read even for error statuses, so callers see server error text,
        /// and done's flag is IsSuccessStatusCode, meaning 2xx.
        /// </summary>
        IEnumerator Do(HttpMethod method, string path, string body, Action<bool, string> done)
        {
            string url = serverUrl + path;
            var task = Http.SendAsync(Req(method, url, body));
            while (!task.IsCompleted) yield return null;
            if (task.Status != TaskStatus.RanToCompletion)
            {
                Debug.LogWarning($"[TorneRex][Online] {method.Method} {path} failed: {task.Exception?.GetBaseException().Message}");
                done(false, null);
                yield break;
            }
            var resp = task.Result;
            var read = resp.Content.ReadAsStringAsync();
            while (!read.IsCompleted) yield return null;
            // Raised only while a session exists, so an already signed-out client does not report
            // expiry again.
            if ((int)resp.StatusCode == 401 && AuthSession.LoggedIn)
                SessionExpired?.Invoke();
            done(resp.IsSuccessStatusCode, read.Result);
        }

        /// <summary>
        /// The callback runs only on success; a failure is just logged.
        /// </summary>
        IEnumerator Get(string path, Action<string> ok)
            => Do(HttpMethod.Get, path, null, (s, b) => { if (s) ok?.Invoke(b); else Debug.LogWarning($"[TorneRex][Online] GET {path} failed"); });

        /// <summary>
        /// A null body becomes "", so every POST carries JSON content, even an empty one.
        /// </summary>
        IEnumerator Post(string path, string bodyJson, Action<string> ok)
            => Do(HttpMethod.Post, path, bodyJson ?? "", (s, b) => { if (s) ok?.Invoke(b); else Debug.LogWarning($"[TorneRex][Online] POST {path} failed"); });

        // generic any-verb send
        IEnumerator Send(HttpMethod method, string path, string body, Action<bool, string> done) => Do(method, path, body, done);

        /// <summary>fetch marketplace catalog</summary>
        public IEnumerator FetchCatalog(Action<CatalogData> ok, Action<string> fail)
        {
            yield return Send(HttpMethod.Get, "/catalog", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<CatalogData>(json));
                else fail?.Invoke("couldn't load catalog");
            });
        }

        /// <summary>fetch your collection</summary>
        public IEnumerator FetchCollection(Action<CollectionResp> ok, Action<string> fail)
        {
            yield return Send(HttpMethod.Get, "/collection", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<CollectionResp>(json));
                else fail?.Invoke("couldn't load collection");
            });
        }

        public IEnumerator FetchNews(Action<NewsResp> ok, Action<string> fail)
        {
            yield return Send(HttpMethod.Get, "/news", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<NewsResp>(json));
                else fail?.Invoke("couldn't load news");
            });
        }

        public IEnumerator FetchDeck(Action<DeckResp> ok, Action<string> fail)
        {
            yield return Send(HttpMethod.Get, "/deck", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<DeckResp>(json));
                else fail?.Invoke("couldn't load deck");
            });
        }

        /// <summary>
        /// On failure, fail gets the server's error body when there is one, or "save failed" when
        /// the request never got a response.
        /// </summary>
        public IEnumerator SaveDeck(string[] pogIds, string[] slammerIds, Action<DeckResp> ok, Action<string> fail)
        {
            var body = JsonUtility.ToJson(new DeckPutReq { pogIds = pogIds, slammerIds = slammerIds });
            yield return Send(HttpMethod.Put, "/deck", body, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<DeckResp>(json));
                else fail?.Invoke(json ?? "save failed");
            });
        }

        /// <summary>Parse a JSON body into T, or null if it isn't structured (e.g. an empty 404).</summary>
        static T TryJson<T>(string s) where T : class
        {
            try { return JsonUtility.FromJson<T>(s); } catch { return null; }
        }

        /// <summary>List active marketplace listings (def = "" for all, otherwise filtered by def).</summary>
        public IEnumerator FetchListings(string def, Action<ListingsResp> ok, Action<string> fail)
        {
            // With no def the full list is requested; otherwise the def is URL-escaped into the
            // query string.
            var path = "/listings" + (string.IsNullOrEmpty(def) ? "" : "?def=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(def));
            yield return Send(HttpMethod.Get, path, null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<ListingsResp>(json)); else fail?.Invoke("couldn't load listings");
            });
        }

        /// <summary>your own listings</summary>
        public IEnumerator FetchMyListings(Action<ListingsResp> ok)
        {
            yield return Send(HttpMethod.Get, "/listings/mine", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<ListingsResp>(json));
            });
        }

        /// <summary>create a listing</summary>
        public IEnumerator CreateListing(CreateListingBody body, Action<CreateListingResp> done)
        {
            yield return Send(HttpMethod.Post, "/listings", JsonUtility.ToJson(body), (success, json) =>
            {
                // Fall back to a failure message when the body isn't a response.
                var r = TryJson<CreateListingResp>(json) ?? new CreateListingResp { message = "create failed" };
                if (!success) r.id = null; // HTTP failure must not read as success
                done?.Invoke(r);
            });
        }

        /// <summary>buy a listing</summary>
        public IEnumerator BuyOffer(string listingId, BuyBody body, Action<BuyResp> done)
        {
            yield return Send(HttpMethod.Post, $"/listings/{listingId}/buy", JsonUtility.ToJson(body), (success, json) =>
            {
                var r = TryJson<BuyResp>(json) ?? new BuyResp { message = "buy failed" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR"; // HTTP failure must not read as success
                done?.Invoke(r);
            });
        }

        /// <summary>cancel your own listing</summary>
        public IEnumerator CancelListing(string listingId, Action<bool> done)
        {
            yield return Send(HttpMethod.Post, $"/listings/{listingId}/cancel", null, (success, json) => done?.Invoke(success));
        }

        // ---- Trades ----------------------------------------------------------
        public IEnumerator TradeInvite(string toId, Action<TradeInviteResp> done)
        {
            yield return Send(HttpMethod.Post, "/trade/invite",
                JsonUtility.ToJson(new TradeInviteBody { toId = toId }),
                (success, json) => done?.Invoke(TryJson<TradeInviteResp>(json) ?? new TradeInviteResp { message = "invite failed" }));
        }
        /// <summary>
        /// done runs whether or not the accept succeeded.
        /// </summary>
        public IEnumerator TradeAccept(string id, Action done)  => Send(HttpMethod.Post, $"/trade/{id}/accept",  null, (_, __) => done?.Invoke());
        /// <summary>
        /// Responses to these trade calls are discarded.
        /// </summary>
        public IEnumerator TradeDecline(string id)              => Send(HttpMethod.Post, $"/trade/{id}/decline", null, (_, __) => { });
        public IEnumerator TradeSetOffer(string id, string[] defIds)
            => Send(HttpMethod.Post, $"/trade/{id}/offer", JsonUtility.ToJson(new TradeOfferBody { defIds = defIds }), (_, __) => { });
        public IEnumerator TradeLock(string id)                 => Send(HttpMethod.Post, $"/trade/{id}/lock",    null, (_, __) => { });
        public IEnumerator TradeUnlock(string id)               => Send(HttpMethod.Post, $"/trade/{id}/unlock",  null, (_, __) => { });
        public IEnumerator TradeCancel(string id)               => Send(HttpMethod.Post, $"/trade/{id}/cancel",  null, (_, __) => { });

        /// <summary>fetch your profile (does NOT need a match)</summary>
        public IEnumerator FetchMe(Action<MeResp> ok, Action<string> fail)
        {
            yield return Send(HttpMethod.Get, "/me", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<MeResp>(json));
                else fail?.Invoke("couldn't load profile");
            });
        }

        /// <summary>Pick your public username.</summary>
        public IEnumerator SetUsername(string username, Action<UsernameResp> done)
        {
            var body = JsonUtility.ToJson(new UsernameReqBody { username = username });
            yield return Send(HttpMethod.Post, "/username", body, (success, json) =>
            {
                UsernameResp r = null;
                try { r = JsonUtility.FromJson<UsernameResp>(json); } catch { }
                if (r == null) r = new UsernameResp { error = "ERROR", message = "couldn't set name" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR";
                done?.Invoke(r);
            });
        }

        /// <summary>fetch shop item catalog</summary>
        public IEnumerator FetchShop(Action<ShopResp> ok, Action<string> fail)
        {
            yield return Send(HttpMethod.Get, "/shop", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<ShopResp>(json));
                else fail?.Invoke("couldn't load shop");
            });
        }

        /// <summary>
        /// Reports 0 coins when the body parses to null; ok never runs on a failed request.
        /// </summary>
        public IEnumerator FetchCurrency(Action<long> ok)
        {
            yield return Send(HttpMethod.Get, "/currency", null, (success, json) =>
            {
                if (success) { var c = JsonUtility.FromJson<CurrencyResp>(json); ok?.Invoke(c != null ? c.coins : 0); }
            });
        }

        public IEnumerator FetchProgression(Action<ProgressionResp> ok)
        {
            yield return Send(HttpMethod.Get, "/progression", null, (success, json) =>
            {
                // A body that parses to null is dropped rather than passed to ok.
                if (success) { var p = JsonUtility.FromJson<ProgressionResp>(json); if (p != null) ok?.Invoke(p); }
            });
        }

        public IEnumerator ClaimTier(int level, Action<TierClaimResp> done)
        {
            // The level number goes into the URL path rather than a request body.
            yield return Send(HttpMethod.Post, "/progression/claim/" + level, null, (success, json) =>
            {
                TierClaimResp r = null;
                try { r = JsonUtility.FromJson<TierClaimResp>(json); } catch { }
                if (r == null) r = new TierClaimResp { error = "ERROR", message = "claim failed" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR";
                done?.Invoke(r);
            });
        }

        public IEnumerator FetchQuests(Action<QuestsResp> ok, Action<string> fail)
        {
            yield return Send(HttpMethod.Get, "/quests", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<QuestsResp>(json));
                else fail?.Invoke("couldn't load quests");
            });
        }

        public IEnumerator ClaimQuest(string questId, Action<QuestClaimResp> done)
        {
            yield return Send(HttpMethod.Post, $"/quests/{questId}/claim", null, (success, json) =>
            {
                QuestClaimResp r = null;
                try { r = JsonUtility.FromJson<QuestClaimResp>(json); } catch { }
                if (r == null) r = new QuestClaimResp { error = "ERROR", message = "claim failed" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR";
                done?.Invoke(r);
            });
        }

        /// <summary>open a shop pack</summary>
        public IEnumerator OpenPack(string packId, Action<OpenPackResp> done)
        {
            var body = JsonUtility.ToJson(new ShopBuyReqBody { packId = packId });
            yield return Send(HttpMethod.Post, "/openpack", body, (success, json) =>
            {
                OpenPackResp r = null;
                try { r = JsonUtility.FromJson<OpenPackResp>(json); } catch { }
                if (r == null) r = new OpenPackResp { error = "ERROR", message = "open failed" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR";
                done?.Invoke(r);
            });
        }

        public IEnumerator Redeem(string code, Action<RedeemResp> done)
        {
            var body = JsonUtility.ToJson(new RedeemReqBody { code = code });
            yield return Send(HttpMethod.Post, "/redeem", body, (success, json) =>
            {
                RedeemResp r = null;
                try { r = JsonUtility.FromJson<RedeemResp>(json); } catch { }
                // A body that does not parse yields "INVALID", while a parsed body on a failed
                // status that lacks an error field yields "ERROR".
                if (r == null) r = new RedeemResp { error = "INVALID", message = "redeem failed" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR";
                done?.Invoke(r);
            });
        }

        // ---- Social -------------------------------------------------------
        public IEnumerator FetchFriends(Action<FriendsResp> ok)
        {
            yield return Send(HttpMethod.Get, "/friends", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<FriendsResp>(json));
            });
        }

        public IEnumerator SendFriendRequest(string handle, Action<FriendActionResp> done)
        {
            var body = JsonUtility.ToJson(new FriendRequestBody { handle = handle });
            yield return Send(HttpMethod.Post, "/friends/request", body, (success, json) =>
            {
                FriendActionResp r = null;
                try { r = JsonUtility.FromJson<FriendActionResp>(json); } catch { }
                if (r == null) r = new FriendActionResp { error = "ERROR", message = "request failed" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR";
                done?.Invoke(r);
            });
        }

        /// <summary>
        /// done runs whether or not the server accepted the response.
        /// </summary>
        public IEnumerator RespondFriend(string id, bool accept, Action done)
        {
            yield return Send(HttpMethod.Post, $"/friends/{id}/respond",
                JsonUtility.ToJson(new RespondBody { accept = accept }),
                (success, json) => done?.Invoke());
        }

        /// <summary>
        /// Sent as an HTTP DELETE on the friend's id.
        /// </summary>
        public IEnumerator RemoveFriend(string id, Action done)
        {
            yield return Send(HttpMethod.Delete, $"/friends/{id}", null, (success, json) => done?.Invoke());
        }

        public IEnumerator BlockUser(string accountId, Action done)
        {
            yield return Send(HttpMethod.Post, "/friends/block",
                JsonUtility.ToJson(new BlockBody { accountId = accountId }),
                (success, json) => done?.Invoke());
        }

        public IEnumerator FetchMessages(string otherId, Action<MessagesResp> ok)
        {
            yield return Send(HttpMethod.Get, $"/messages/{otherId}", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<MessagesResp>(json));
            });
        }

        public IEnumerator SendDirectMessage(string toId, string text, Action<bool> done)
        {
            yield return Send(HttpMethod.Post, "/messages",
                JsonUtility.ToJson(new SendMessageBody { toId = toId, text = text }),
                (success, json) => done?.Invoke(success));
        }

        public IEnumerator SetInvisible(bool invisible, Action<bool> done)
        {
            yield return Send(HttpMethod.Post, "/presence/invisible",
                JsonUtility.ToJson(new InvisibleBody { invisible = invisible }),
                (success, json) => done?.Invoke(success));
        }

        public IEnumerator SendInvite(string toId, string mode, Action<FriendActionResp> done)
        {
            var body = JsonUtility.ToJson(new InviteReqBody { toId = toId, mode = mode });
            yield return Send(HttpMethod.Post, "/invites", body, (success, json) =>
            {
                FriendActionResp r = null;
                try { r = JsonUtility.FromJson<FriendActionResp>(json); } catch { }
                if (r == null) r = new FriendActionResp { error = "ERROR", message = "invite failed" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR";
                done?.Invoke(r);
            });
        }

        public IEnumerator AcceptInvite(string id, Action<MatchStartResp> done)
        {
            // Sends an empty body; failures follow the same error-stamping pattern as the calls
            // above.
            yield return Send(HttpMethod.Post, $"/invites/{id}/accept", "", (success, json) =>
            {
                MatchStartResp r = null;
                try { r = JsonUtility.FromJson<MatchStartResp>(json); } catch { }
                if (r == null) r = new MatchStartResp { error = "ERROR", message = "couldn't join" };
                if (!success && string.IsNullOrEmpty(r.error)) r.error = "ERROR";
                done?.Invoke(r);
            });
        }

        /// <summary>
        /// done runs whatever the outcome.
        /// </summary>
        public IEnumerator DeclineInvite(string id, Action done)
        {
            yield return Send(HttpMethod.Post, $"/invites/{id}/decline", "", (success, json) => done?.Invoke());
        }

        public IEnumerator FetchRecentOpponents(Action<RecentOpponentsResp> ok)
        {
            yield return Send(HttpMethod.Get, "/recent-opponents", null, (success, json) =>
            {
                if (success) ok?.Invoke(JsonUtility.FromJson<RecentOpponentsResp>(json));
            });
        }

        /// <summary>
        /// The opponent's id is playerB when Role is "A" and playerA otherwise, or an empty string
        /// before any state arrives.
        /// </summary>
        public string OpponentId => _state != null ? (Role == "A" ? _state.playerB : _state.playerA) ?? "" : "";
    }
}
