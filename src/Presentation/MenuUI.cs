/*
 * Holds the state this MonoBehaviour shares across its partial files: panel and widget references,
 * cached server data, ownership maps, deck lists and render-texture bookkeeping. Start caps the
 * frame rate, applies saved settings, starts the menu music and adds AspectGuard. It then resolves
 * GameConfig from the inspector, a SandboxController in the scene, or GameConfigLoader, in that
 * order, and builds the UI. Finally it subscribes to session expiry, shows the login screen,
 * resumes a session when a refresh token is stored, and fades the boot cover. Tile building reads
 * _owned and _ownedSlammers and tier claims increment them, while _tileRTs, _rtPool and _liveRT
 * account for the textures tiles render into.
 */
using System.Collections;
using System.Collections.Generic;
using TorneRex.Data;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    /// <summary>2D menu: login / main menu / settings / matchmaking lobby.</summary>
    public sealed partial class MenuUI : MonoBehaviour
    {
        /// <summary>
        /// Can be set in the inspector; when left null, Start fills it in.
        /// </summary>
        public GameConfig config;

        private Canvas _canvas;
        private RectTransform _root;
        /// <summary>
        /// Screen panels; Start shows the login panel first and fades _pBoot away.
        /// </summary>
        private GameObject _pLogin, _pMain, _pSettings, _pLobby, _pHud, _pResults, _pCollection, _pDeck, _pRedeem, _pShop, _pReveal, _pBoot, _pUsername;
        private OnlineClient _client;
        private OnlineMatchView _view;
        private bool _practice, _practiceUsesDeck;
        private InputField _serverField, _chatInput;
        private InputField _emailField, _passwordField, _redeemInput, _usernameField, _settingsUserField;
        private Text _usernameStatus, _settingsUserStatus;
        private Slider _volSlider, _powerSlider;
        private Text _lobbyStatus, _hudTurn, _hudScore, _hudHint, _resultText, _chatLog, _authStatus, _mainWho, _spinLabel, _hudClock, _hudTilt;
        private GameObject _practiceLogPanel;
        private Text _practiceLog;
        private int _practiceThrowNum;
        private float _clockAnchorTime;
        private Text _collectionStatus, _deckStatus, _deckCount, _redeemStatus;
        private Image _powerFill;
        private Button _rememberBtn;
        private Slider _stackSlider;
        private Text _stackLabel;
        private Text _powerCaption;
        private Button _reduceBtn;
        private bool _practiceReduce;
        private GameObject _powerRow, _chatRow, _spinPad, _stackRow, _slamBtn, _tiltBtns;   // per-turn controls, shown only on your turn
        private RectTransform _spinDot;
        private RectTransform _collectionContent, _deckCollContent, _deckGrid, _deckSlammerStrip;
        private InputField _deckSearch, _collSearch, _marketSearch;
        private ListingsResp _lastListings;
        private OnlineClient _menuClient;
        private PogArtCache _artCache;
        private CatalogData _catalogData;
        private PogCatalog _catalog;
        private int _collTab;          // 0 = Pogs, 1 = Slammers
        private Button _collTabPogs, _collTabSlam;
        private string _collSetId;     // collection grid: current set page (null = All)
        private int _collFilter;       // 0 all, 1 grade, 2 secret, 3 promo
        // Slammer inspect bay: shares the pog inspect overlay plate/stage.
        private SlammerDefinition _inspectSlammer;

        // --- in-match slammer strip ------------------------------------
        private GameObject _hudSlammerPanel;
        private RectTransform _hudSlammerRow;

        // --- casual pick-N modal ---------------------------------------
        private GameObject _pCommit;
        private Text _commitTitle, _commitStatus, _commitCount, _commitClock;
        private RectTransform _commitGrid;
        private Button _commitBtn;
        private Text _commitBtnLabel;
        private Text _casualNLabel;                // action-panel ">N/N" prompt
        private int _commitClockAnchorSec = int.MinValue;
        private float _commitClockAnchorTime;
        private bool _commitSent;                  // disables Lock In during the win beat

        // --- round celebration banner + end-of-round summary ------------
        private GameObject _pRoundBanner, _pRoundSummary;
        private Text _roundBannerText, _roundSummaryTitle, _roundSummaryText, _roundSummaryBtnText;
        private int _summarySeenRound;             // last round whose summary was already shown
        private int _lastEndedRound;               // dedupe of round_ended for the banner
        private bool _inRoundSummary;
        private float _summaryDeadline;
        private bool _summaryPending;              // round_ended seen, summary shows when banner does
        private float _summaryShowAt;
        private float _bannerHideAt;
        private long _coins;
        private Text _coinLabel, _shopStatus, _revealStatus;
        private RectTransform _shopContent, _revealContent;
        private Button _revealNice;
        private Coroutine _revealAnim;
        private bool _opening;
        private PogStudio _studio;
        /// <summary>
        /// Counts textures created by EnsureLazyRT; pooled ones stay counted, and eager tile
        /// textures are not counted.
        /// </summary>
        private int _liveRT;                                 // live render-texture count (menu-wide)
        /// <summary>
        /// The cap is checked only when the pool is empty; at the cap, the off-screen tile unseen
        /// longest gives up its texture.
        /// </summary>
        private const int MaxLiveRT = 200;                   // LRU eviction cap (RTs are ~130KB each)
        /// <summary>
        /// When null, LazyTilePass does nothing and lazy tiles never render.
        /// </summary>
        private RectTransform _lazyViewport;                 // scrollers that portrait-cull off-screen cards
        /// <summary>
        /// Unscaled time gathered since the last lazy scan; it is reset to zero on each scan.
        /// </summary>
        private float _lazyAccum;
        private GameObject _pInspect;
        private RawImage _inspectImg;
        private Text _inspectInfo;
        /// <summary>
        /// Created at 1024 on the first inspect and reused by both the pog and slammer inspectors.
        /// </summary>
        private RenderTexture _inspectRT;
        /// <summary>
        /// The pending art callback compares against this to detect that a different pog is now
        /// open.
        /// </summary>
        private PogDefinition _inspectDef;
        /// <summary>
        /// Cleared by CloseInspect so art that arrives late is not rendered.
        /// </summary>
        private bool _inspecting;
        private Screen _screen;
        // login hero stage (real pog over the BG) + logo scaling
        private RawImage _heroImg;
        private RenderTexture _heroRT;
        private PogDefinition _heroDef;
        private Texture2D _heroTex;
        private RectTransform _logoRt, _navRt;
        /// <summary>
        /// Lets LayoutLogo convert between width and height when clamping.
        /// </summary>
        private const float LogoAspect = 2.2766726f;   // logo width / height
        /// <summary>
        /// Upper bounds for the logo; LayoutLogo also limits it by column width and 22% of the root
        /// height.
        /// </summary>
        private const float LogoMaxW = 760f, LogoMaxH = 230f;
        private InputField _friendAddField, _dmInput;
        private Text _friendStatus, _chatTitle;
        private RectTransform _friendsContent, _dmContent;
        private ScrollRect _dmScroll;
        private Button _invisBtn;
        private GameObject _dockBar, _dockPanel, _chatWindow;
        private Text _dockBarLabel;
        private GameObject _friendsBadge;
        private Text _friendsBadgeText;
        // Global bottom bar (friends/toasts/quests)
        private const float BottomBarH = 140f;     // constant height under the core scroll view
        private const float BottomBarLift = 0f;
        private GameObject _bottomBar;
        private Text _bbFriends, _bbToast, _bbQuests;
        private Coroutine _bbToastCo;
        private RectTransform _bbQuestFill;
        private RectTransform _lastProgFill;     // Progression overlay's own fill (to restore)
        private GameObject _bbFriendsBadge;
        private Text _bbFriendsBadgeText;
        private GameObject _pNews;
        private RectTransform _newsContent;
        private Text _newsStatus;
        private GameObject _newsBadgeGo;
        private Text _newsBadgeText;
        private Text _newsSub;                      // lobby panel sub-label (2-line)
        private float _lobbySince;
        private int _resultQuestsDone;
        private GameObject _pQuests;
        private RectTransform _questsContent;
        private Text _questsStatus;
        private Text _levelLabel;
        private Text _progHeader;
        private Text _progStatus;
        private Image _xpFill;
        private GameObject _pProgression;
        private RectTransform _progContent;
        private ScrollRect _progScroll;
        private long _xp;
        private const int TradeMinLevel = 5;
        private Button _tradeNav;
        private Text _tradeNavSub;
        private Button _fullscreenBtn;
        private GameObject _pMarket;
        private RectTransform _marketContent;
        private Text _marketStatus;
        private Button _mTabBrowse;
        private Button _mTabMine;
        private int _marketTab;      // 0 browse (live BBO), 1 mine
        private GameObject _pCreateListing;
        private RectTransform _clContent;
        private Text _clStatus;
        private InputField _clSearch;
        private Button _clTabOffer;
        private Button _clTabWish;
        private int _clTab;          // 0 offer (selling), 1 wanted (buying)
        private GameObject _pBuy;
        private RectTransform _buyGrid;
        private Text _buyStatus;
        private Button _buyConfirm;
        private string _buyListingId;   // set = buying an ask (sandbox fill); else placing a bid
        private string _buyOfferId;
        private int _buyPrice;
        private GameObject _pTrade;
        private GameObject _pTradeInvite;
        private RectTransform _tradeMineCol, _tradeTheirsCol, _tradeAddGrid;
        private Text _tradeStatus, _tradeHeading, _tradeLockState, _tradeInviteLabel;
        private Button _tradeLockBtn;
        private string _tradeId;
        private string _tradeInvitePromptId;
        private bool _iLocked;
        private TradeStateMsg _lastTradeState;   // for re-rendering item chips once catalog/art load
        private bool _dockOpen;
        private FriendsResp _friendsData;
        private RecentOpponentsResp _recentOpps;
        private Button _resultAddBtn;
        private Text _resultAddLabel;
        private bool _invisible;
        private bool _settingBusy;
        private bool _redeemBusy;
        private GameObject _pWager, _pInvite, _pInviteSend, _pForfeit;
        private Text _wagerBody, _wagerStatus, _inviteText, _inviteSendText, _forfeitBody;
        private Button _wagerGoBtn;
        private GameObject _authSpinner;
        private GameObject _pHowTo, _pPlayChoose;
        private bool _resultShown;
        private const string NewsSeenKey = "tornerex_news_seen";
        /// <summary>
        /// Pending rebuild coroutine; non-null only while the debounce timer is waiting.
        /// </summary>
        private Coroutine _collDebounce;
        private GameObject _loadingGo;
        private Coroutine _loadingCo;
        /// <summary>
        /// Pog def ids, one entry per copy, so DeckCount tallies repeats.
        /// </summary>
        private List<string> _deck;
        private int _level = 1;
        private long _xpToNext;
        private string _myHandle = "", _myId = "";
        private string _chatFriendId = "", _chatFriendHandle = "";
        private string _collSearchText = "", _deckSearchText = "", _marketSearchText = "", _clSearchText = "";
        private Dictionary<string, int> _owned = new Dictionary<string, int>();            // pog def id -> copies owned
        private Dictionary<string, int> _ownedSlammers = new Dictionary<string, int>();    // slammer id -> copies owned
        private List<string> _deckSlammers = new List<string>();
        private int _deckMax = 20, _deckSlammerMax = 4;
        /// <summary>
        /// Filled by MakeSlammerTile for selectable tiles, keyed by slammer id.
        /// </summary>
        private readonly Dictionary<string, UIKit.Tile> _deckSlammerTiles = new Dictionary<string, UIKit.Tile>();
        private readonly List<RenderTexture> _tileRTs = new List<RenderTexture>();          // per-tile RTs, released on rebuild
        private readonly List<LazyTile> _lazyTiles = new List<LazyTile>();
        /// <summary>
        /// Last in, first out: a texture just released by recycling is the next one popped.
        /// </summary>
        private readonly Stack<RenderTexture> _rtPool = new Stack<RenderTexture>();         // free lazy-tile RTs
        private readonly Dictionary<string, RenderTexture> _pogRT = new Dictionary<string, RenderTexture>();   // pog id -> shared RT
        /// <summary>
        /// The inspect rotation is reset to the front rotation on every open.
        /// </summary>
        private Quaternion _inspectRot = Quaternion.identity, _heroRot = Quaternion.identity;
        private string _invitePromptId = "", _inviteSendTo = "", _inviteSendHandle = "";
        private QuestData[] _quests = System.Array.Empty<QuestData>();
        private NewsItem[] _newsItems = System.Array.Empty<NewsItem>();
        private TierData[] _tiers = System.Array.Empty<TierData>();
        private PackEntry[] _packs = System.Array.Empty<PackEntry>();
        private readonly List<(string defId, int price)> _offerDraft = new List<(string defId, int price)>();
        private readonly List<string> _wantDraft = new List<string>();
        private readonly List<string> _buyPicks = new List<string>();
        private string[] _buyWish = System.Array.Empty<string>();
        private readonly List<string> _tradeMyDraft = new List<string>();
        private long _resultCoinDelta = -1;                  // coins the last match earned (-1 = not known yet)
        private readonly Dictionary<string, int> _commitQty = new Dictionary<string, int>();      // def id -> copies fielded
        private readonly Dictionary<string, Text> _commitQtyLabels = new Dictionary<string, Text>();
        private readonly List<string> _practiceLogLines = new List<string>();
        private readonly List<string> _chatLines = new List<string>();
        private readonly List<(Button btn, string id)> _hudSlammerBtns = new List<(Button btn, string id)>();
        private int _commitCasualN = 3;
        private int _clockAnchorTurn = -1, _clockAnchorSec = -1;
        private int _commitClockAnchorRound = -1;
        private int _commitBuiltRound = -1;
        private int _bannerRound = -1;
        private string _hudSelectedSlammer = "standard";

        /// <summary>
        /// Counts entries equal to def in a linear pass; for the deck [a, b, a], DeckCount("a") is
        /// 2.
        /// </summary>
        private int DeckCount(string def) { int n = 0; foreach (var c in _deck) if (c == def) n++; return n; }

        private void Start()
        {
            // Unity ignores targetFrameRate while vSync is on, so vSync is turned off first.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 60;
            GameSettings.Apply();            // volume/music/fullscreen (persisted) on app load
            AudioKit.PlayMusic("music_bed", 0.40f);   // ambient music bed (menu-only)
            // Keep the capped 16:10 layout on ultrawide / 4K instead of
            // stretching the menu full-width.
            gameObject.AddComponent<AspectGuard>();
            // The fallback order is inspector value, then a SandboxController's config, then
            // GameConfigLoader.
            if (config == null)
            {
                var sand = FindAnyObjectByType<TorneRex.Gameplay.SandboxController>();
                if (sand != null) config = sand.config;
            }
            if (config == null) config = GameConfigLoader.Load();
            // Build must run before Show and before _authStatus is written below.
            Build();
            // Removing before adding keeps this instance's handler from being attached to the
            // static event twice.
            OnlineClient.SessionExpired -= OnSessionExpired;
            OnlineClient.SessionExpired += OnSessionExpired;
            // Login is shown first; the session refresh started below runs afterwards.
            Show(Screen.Login);
            // A stored refresh token triggers a resume attempt and a status line while it runs.
            if (!string.IsNullOrEmpty(AuthSession.RefreshToken))
            {
                _authStatus.text = "resuming session…";
                StartCoroutine(DoRefresh());
            }
            // Fade out the boot splash cover over the menu.
            StartCoroutine(BootSplashRoutine());
        }

        // 1s hold, then the boot cover fades away.
        private IEnumerator BootSplashRoutine()
        {
            if (_pBoot == null) yield break;   // headless / not built — nothing to cover
            // Without a CanvasGroup the cover does not fade; it simply disappears after the hold.
            var cg = _pBoot.GetComponent<CanvasGroup>();
            float t = 0f;
            // A one-second hold in unscaled time leaves the alpha at 1.
            while (t < 1f) { t += Time.unscaledDeltaTime; yield return null; }
            t = 0f;
            // The alpha falls linearly over 0.45 s; at t = 0.225 it is 0.5.
            while (t < 0.45f) { t += Time.unscaledDeltaTime; if (cg != null) cg.alpha = 1f - t / 0.45f; yield return null; }
            // Deactivating afterwards removes the cover even if the last frame left a little
            // alpha.
            _pBoot.SetActive(false);
        }
    }
}
