/*
 * Builds the menu's entire uGUI hierarchy in one pass under a single canvas: the login, main menu,
 * settings, lobby, username and match HUD screens, the collection, deck, commit, shop, quest,
 * rewards and news screens, and a set of modal overlays. Build creates each piece through UIKit
 * and UISkin helpers and stores the labels, inputs, sliders, buttons and panels in the class's
 * fields, where other methods of MenuUI fill them in or toggle them; those fields stay unassigned
 * until Build has run. Buttons are wired to methods such as DoAuth, Show, StartPractice and
 * StartQuickMatch, and several overlays are switched off right after they are built. Controls for
 * touch play are created only when PlayerInputRouter.TouchMode is set, and they steer play by
 * setting flags on _view.Input. DoSetUsername checks a name locally, sends it to the server
 * through _menuClient, and uses _settingBusy so that only one request runs at a time.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TorneRex.Data;
using TorneRex.Input;
using TorneRex.Sim;

// Auto-built main menu. One canvas holding every screen.

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        /// <summary>
        /// Constructs every widget in a fixed top-to-bottom order. Click handlers are lambdas that
        /// read fields when they fire, not when they are created, so a handler may name a panel
        /// (such as _pHowTo or _pPlayChoose) that is assigned further down in this method.
        /// </summary>
        void Build()
        {
            // The canvas comes first because each screen panel below is parented under _root,
            // which hangs off the canvas transform.
            _canvas = UIKit.CreateCanvas("TorneRex_MenuUI");
            _root = UIKit.SafeRoot(_canvas.transform);

            // ---------------- login ----------------
            _pLogin = UIKit.ScreenPanel(_root, "Login").gameObject;
            // The login card is 560 wide, and its labels, fields and buttons stack inside it in
            // the order they are created here.
            var loginCard = UIKit.Card(_pLogin.transform, width: 560);
            UIKit.Label(loginCard, "SLAMLORDS", 64, UIKit.Accent, TextAnchor.MiddleCenter);
            UIKit.Label(loginCard, "sign in to play", 22, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleCenter);
            UIKit.Label(loginCard, "Email", 20, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            _emailField = UIKit.Input(loginCard, "", 50, "you@example.com");
            UIKit.Label(loginCard, "Password", 20, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            _passwordField = UIKit.Input(loginCard, "", 50, "password");
            // The Password content type masks what is shown in the field; the text property still
            // holds the real characters that DoAuth gets.
            _passwordField.contentType = InputField.ContentType.Password;
            // Enter jumps email -> password, and submits once a password is there.
            _emailField.onSubmit.AddListener(_ => _passwordField.ActivateInputField());
            // Enter in the password field starts a login only when the field is not empty, so an
            // accidental Enter on a blank field does nothing; the LOG IN button calls
            // DoAuth(false) with no such check.
            _passwordField.onSubmit.AddListener(_ =>
            {
                if (!string.IsNullOrEmpty(_passwordField.text)) StartCoroutine(DoAuth(false));
            });
            // The remember button is created with an empty caption, and UpdateRememberLabel writes
            // it. It has to be called after _rememberBtn is assigned, because it silently does
            // nothing while that field is null.
            _rememberBtn = UIKit.Button(loginCard, "", ToggleRemember, 46);
            UpdateRememberLabel();
            // DoAuth(false) is the sign-in path and DoAuth(true) on the next line is the register
            // path; both run as coroutines on this MonoBehaviour.
            UIKit.Button(loginCard, "LOG IN",    () => StartCoroutine(DoAuth(false)), 60);
            UIKit.Button(loginCard, "REGISTER",  () => StartCoroutine(DoAuth(true)), 60);
            UIKit.Button(loginCard, "PRACTICE (offline)", StartPractice, 60);

            // The forgot-password button is a normal UIKit button with its child Text restyled to
            // look like a small link: font size 18, normal weight, muted blue-grey. The null check
            // skips the restyle if the button has no Text child.
            var forgotTxt = UIKit.Button(loginCard, "Forgot password?", () => StartCoroutine(DoForgotPassword()), 36)
                .GetComponentInChildren<Text>();
            if (forgotTxt != null)
            {
                forgotTxt.fontSize = 18;
                forgotTxt.fontStyle = FontStyle.Normal;
                forgotTxt.color = new Color(0.62f, 0.68f, 0.78f);
            }

            // The status label starts empty, and the spinner under it starts inactive.
            _authStatus = UIKit.Label(loginCard, "", 20, new Color(0.95f, 0.8f, 0.5f), TextAnchor.MiddleCenter);
            _authSpinner = UIKit.Spinner(loginCard);
            _authSpinner.SetActive(false);

            // ---------------- main menu ----------
            _pMain = UIKit.FullPanel(_root, "MainMenu", UISkin.Bg0).gameObject;
            UIKit.Backdrop(_pMain.transform);

            {
                // The logo is loaded from the "UI/logo" resource path. A null result means the
                // sprite could not be loaded, and the else branch draws a text wordmark instead.
                Sprite logo = UISkin.LoadTexSprite("UI/logo");
                if (logo != null)
                {
                    // Native-size logo (set in LayoutLogo): no stretch, no border.
                    var logoGo = new GameObject("Logo", typeof(RectTransform), typeof(Image));
                    _logoRt = (RectTransform)logoGo.transform;
                    _logoRt.SetParent(_pMain.transform, false);
                    // Anchor and pivot both sit at the top-left corner, so anchoredPosition (52,
                    // -34) puts the logo's top-left corner 52 units right of and 34 units below
                    // the main panel's top-left corner.
                    _logoRt.anchorMin = _logoRt.anchorMax = new Vector2(0f, 1f);
                    _logoRt.pivot = new Vector2(0f, 1f);
                    _logoRt.anchoredPosition = new Vector2(52f, -34f);
                    var logoImg = logoGo.GetComponent<Image>();
                    logoImg.sprite = logo;
                    logoImg.preserveAspect = true;
                    // With raycastTarget off the logo never swallows pointer events aimed at
                    // widgets underneath it.
                    logoImg.raycastTarget = false;
                    // LayoutLogo runs only after _logoRt is assigned and the sprite is set, since
                    // it sizes that transform.
                    LayoutLogo();
                }
                else
                {
                    // fallback wordmark if the logo asset failed to import
                    // Anchor + pivot at the canvas top-left so it stays legible
                    // when the window is resized.
                    var title = UIKit.Label(_pMain.transform, "SLAMLORDS", 86, UISkin.Primary, TextAnchor.UpperLeft);
                    title.fontStyle = FontStyle.BoldAndItalic;
                    title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0f, 1f);
                    title.rectTransform.pivot = new Vector2(0f, 1f);
                    // The fallback title gets a fixed 820×130 box placed 70 units in and 46 units
                    // down from the top-left corner.
                    title.rectTransform.sizeDelta = new Vector2(820, 130);
                    title.rectTransform.anchoredPosition = new Vector2(70f, -46f);
                }
            }

            // The player label is right-aligned and anchored and pivoted at the top-right corner,
            // so longer text grows leftwards, away from the icon buttons.
            _mainWho = UIKit.Label(_pMain.transform, "", 22, UISkin.TextDim, TextAnchor.MiddleRight);
            _mainWho.rectTransform.anchorMin = _mainWho.rectTransform.anchorMax = new Vector2(1f, 1f);
            _mainWho.rectTransform.pivot = new Vector2(1f, 1f);
            _mainWho.rectTransform.sizeDelta = new Vector2(420, 56);
            // shifted left of the gear (top-right) + help buttons
            _mainWho.rectTransform.anchoredPosition = new Vector2(-172f, -40f);

            // sound + settings page — gear top-right
            {
                // The gear is built by hand as an Image plus a Button, not through UIKit.Button,
                // so it can be a square icon button with no text caption.
                var gear = new GameObject("Gear", typeof(RectTransform), typeof(Image), typeof(Button));
                var gt = (RectTransform)gear.transform;
                gt.SetParent(_pMain.transform, false);
                gt.anchorMin = gt.anchorMax = new Vector2(1f, 1f);
                gt.pivot = new Vector2(1f, 1f);
                gt.sizeDelta = new Vector2(56f, 56f);
                gt.anchoredPosition = new Vector2(-36f, -34f);
                var gi = gear.GetComponent<Image>();
                // A sliced sprite keeps the rounded corners crisp at any size; the Panel colour
                // matches the help button and the level widget.
                gi.sprite = UISkin.RoundedFrame(); gi.type = Image.Type.Sliced; gi.color = UISkin.Panel;
                // Clicking the gear shows the Settings screen built further down in this method.
                gear.GetComponent<Button>().onClick.AddListener(() => Show(Screen.Settings));
                var gicon = UIKit.Icon(gear.transform, "gear", 30, Color.white);
                UIKit.Stretch(gicon.rectTransform);
                gicon.rectTransform.offsetMin = new Vector2(13, 13);
                // Insetting the stretched icon by 13 on every side leaves a 30×30 area inside the
                // 56×56 button, which matches the 30 size passed to UIKit.Icon.
                gicon.rectTransform.offsetMax = new Vector2(-13, -13);
            }

            // help button, left neighbour of the gear: "?"
            {
                var help = new GameObject("Help", typeof(RectTransform), typeof(Image), typeof(Button));
                var hlp = (RectTransform)help.transform;
                hlp.SetParent(_pMain.transform, false);
                hlp.anchorMin = hlp.anchorMax = new Vector2(1f, 1f);
                hlp.pivot = new Vector2(1f, 1f);
                hlp.sizeDelta = new Vector2(56f, 56f);
                // -100 places the help button 8 units left of the gear, whose left edge is at -92.
                hlp.anchoredPosition = new Vector2(-100f, -34f);
                var hi = help.GetComponent<Image>();
                hi.sprite = UISkin.RoundedFrame(); hi.type = Image.Type.Sliced; hi.color = UISkin.Panel;
                // The help button plays the click sound and opens the how-to overlay. The null
                // check leaves the button inert if _pHowTo has not been assigned.
                help.GetComponent<Button>().onClick.AddListener(() => { AudioKit.Click(); if (_pHowTo != null) _pHowTo.SetActive(true); });
                var hlbl = UIKit.Label(help.transform, "?", 34, Color.white, TextAnchor.MiddleCenter);
                UIKit.Stretch(hlbl.rectTransform);
                hlbl.font = UIKit.FontBold;
                // With raycastTarget off on the "?" label, clicks land on the button's Image,
                // which is the Button's target graphic.
                hlbl.raycastTarget = false;
            }

            // left nav column: big PLAY pill + four pills
            var navCol = UIKit.Column(_pMain.transform, width: 457, spacing: 12);
            _navRt = (RectTransform)navCol.transform;
            _navRt.anchorMin = _navRt.anchorMax = new Vector2(0f, 1f);
            _navRt.pivot = new Vector2(0f, 1f);
            // The nav column hangs from the main panel's top-left corner, 70 units in and 300
            // units down, below the logo area.
            _navRt.anchoredPosition = new Vector2(70f, -300f);

            // One entry point into a match: PLAY opens a quickmatch/wager/practice chooser.
            UIKit.NavButton(navCol, "play", "PLAY", "Quickmatch · Wager · Practice",
                () => { AudioKit.Click(); if (_pPlayChoose != null) _pPlayChoose.SetActive(true); }, primary: true, height: 100);
            // Unlike PLAY, which opens an overlay, the collection, shop and deck buttons go
            // straight to their screens through Show.
            UIKit.NavButton(navCol, "collection", "COLLECTION", "Manage your pogs", () => Show(Screen.Collection));
            UIKit.NavButton(navCol, "shop", "SHOP", "Spend coins on packs", () => Show(Screen.Shop));
            UIKit.NavButton(navCol, "deck", "DECK", "Pick what you bring", () => Show(Screen.Deck));
            // The trade button is always built, but its click does nothing until _level reaches
            // TradeMinLevel.
            _tradeNav = UIKit.NavButton(navCol, "trade", "TRADE", "Marketplace & swaps", () =>
            {
                if (_level >= TradeMinLevel) Show(Screen.Market);
            });
            // The subtitle Text is found by matching the exact string passed to NavButton above,
            // and inactive children are included. If one copy of that string changes and the other
            // does not, _tradeNavSub stays unassigned.
            foreach (var txt in _tradeNav.GetComponentsInChildren<Text>(true))
                if (txt.text == "Marketplace & swaps") { _tradeNavSub = txt; break; }
            // RefreshTradeGate is called only after both _tradeNav and _tradeNavSub have been
            // looked up.
            RefreshTradeGate();

            // Top-center coin pill.
            var coinPill = UIKit.Pill(_pMain.transform, "coin", "0", UISkin.Primary, width: 170, height: 48);
            // The coin pill is centred horizontally at the top: 170 wide, spanning x -85 to 85, 26
            // units below the top edge.
            coinPill.anchorMin = coinPill.anchorMax = new Vector2(0.5f, 1f);
            coinPill.pivot = new Vector2(0.5f, 1f);
            coinPill.anchoredPosition = new Vector2(0f, -26f);
            // _coinLabel is the first Text found under the pill, which starts by showing "0".
            _coinLabel = coinPill.GetComponentInChildren<Text>();

            // Level pill with a rounded xp-progress track inside it
            {
                var lvl = new GameObject("LevelWidget", typeof(RectTransform), typeof(Image), typeof(Button));
                var lw = (RectTransform)lvl.transform;
                lw.SetParent(_pMain.transform, false);
                lw.anchorMin = lw.anchorMax = new Vector2(0.5f, 1f);
                lw.pivot = new Vector2(0.5f, 1f);
                // The level widget is 214 wide and centred at -208, so it spans -315 to -101,
                // leaving a 16-unit gap before the coin pill's left edge at -85.
                lw.anchoredPosition = new Vector2(-208f, -26f);
                lw.sizeDelta = new Vector2(214f, 48f);
                var lvlImg = lvl.GetComponent<Image>();
                lvlImg.sprite = UISkin.RoundedFrame(22, 3); lvlImg.type = Image.Type.Sliced; lvlImg.color = UISkin.Panel;
                var lvlBtn = lvl.GetComponent<Button>();
                // Making lvlImg the target graphic lets the button's colour tint act on the
                // widget's own background.
                lvlBtn.targetGraphic = lvlImg;
                // Button.colors returns a ColorBlock struct, which is a copy. The copy is edited
                // and then written back on the following lines, because edits to the copy alone
                // would not reach the button.
                var cb = lvlBtn.colors;
                cb.normalColor = UISkin.Panel;
                cb.highlightedColor = UISkin.PanelHi;
                cb.pressedColor = UISkin.Primary;
                cb.fadeDuration = 0.08f;
                lvlBtn.colors = cb;
                // A click on the level widget opens the Progression (rewards) screen.
                lvlBtn.onClick.AddListener(() => { AudioKit.Click(); Show(Screen.Progression); });

                _levelLabel = UIKit.Label(lvl.transform, "LV 1", 22, UISkin.Primary, TextAnchor.MiddleLeft);
                _levelLabel.font = UIKit.FontBold;
                var lr = _levelLabel.rectTransform;
                lr.anchorMin = new Vector2(0f, 0f);
                // Anchors at x 0 and y from 0 to 1, with a size height of 0, make the label as
                // tall as the widget and 74 wide, starting 14 units from its left edge.
                lr.anchorMax = new Vector2(0f, 1f);
                lr.pivot = new Vector2(0f, 0.5f);
                lr.anchoredPosition = new Vector2(14f, 0f);
                lr.sizeDelta = new Vector2(74f, 0f);
                _levelLabel.raycastTarget = false;

                var track = new GameObject("XpTrack", typeof(RectTransform), typeof(Image));
                var tr = (RectTransform)track.transform;
                tr.SetParent(lw, false);
                tr.anchorMin = tr.anchorMax = new Vector2(0f, 0.5f);
                tr.pivot = new Vector2(0f, 0.5f);
                // The XP track starts at x 86, just after the level label ends at 14 + 74 = 88
                // minus a small overlap, and runs 116 wide to x 202, leaving 12 units of the
                // 214-wide widget to its right.
                tr.anchoredPosition = new Vector2(86f, 0f);
                tr.sizeDelta = new Vector2(116f, 12f);
                var trImg = track.GetComponent<Image>();
                trImg.sprite = UISkin.RoundedFrame(6, 1);
                trImg.type = Image.Type.Sliced;
                // The track is white at 14% opacity, so it reads as a faint groove behind the cyan
                // fill.
                trImg.color = new Color(1f, 1f, 1f, 0.14f);
                trImg.raycastTarget = false;

                var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                var fr = (RectTransform)fill.transform;
                fr.SetParent(tr, false);
                fr.anchorMin = new Vector2(0f, 0f);
                fr.anchorMax = new Vector2(0f, 1f);
                // With both horizontal anchors at 0 and zero offsets, the fill starts zero wide
                // (an empty bar) while its height follows the 12-unit track.
                fr.offsetMin = fr.offsetMax = Vector2.zero;
                _xpFill = fill.GetComponent<Image>();
                _xpFill.sprite = UISkin.RoundedFrame(6, 1);
                _xpFill.type = Image.Type.Sliced;
                _xpFill.color = UISkin.Cyan;
                _xpFill.raycastTarget = false;
            }

            // BuildBottomBar is called after the main menu's own widgets, so its contents come
            // later among the main panel's children.
            BuildBottomBar();

            // ---------------- settings ----------------
            _pSettings = UIKit.ScreenPanel(_root, "Settings").gameObject;
            var setCard = UIKit.Card(_pSettings.transform, width: 640);
            UIKit.Label(setCard, "SETTINGS", 52, Color.white, TextAnchor.MiddleCenter);

            // Username is your Name#tag identity; renaming is done here.
            UIKit.Label(setCard, "Username (your Name#tag)", 22, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            _settingsUserField = UIKit.Input(setCard, "", 50, "new username");
            // The handler reads _settingsUserStatus, which is assigned on the next line; that
            // works because the lambda only runs on click. Passing firstRun false keeps the player
            // on the settings screen after a rename.
            UIKit.Button(setCard, "CHANGE USERNAME", () => StartCoroutine(DoSetUsername(_settingsUserField, _settingsUserStatus, false)), 50);
            _settingsUserStatus = UIKit.Label(setCard, "", 18, new Color(0.95f, 0.8f, 0.5f), TextAnchor.MiddleLeft);

            UIKit.Label(setCard, "Server address", 22, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            // The server field is filled once from GameSettings.ServerUrl. Edits are not written
            // back when the text changes; only the BACK and LOG OUT buttons call SaveSettings.
            _serverField = UIKit.Input(setCard, GameSettings.ServerUrl, 50);

            UIKit.Label(setCard, "Volume", 22, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            _volSlider = UIKit.Slider(setCard, GameSettings.Volume, 0f, 1f, 34);
            // Volume is applied live: each slider move writes GameSettings.Volume and calls
            // GameSettings.Apply straight away.
            _volSlider.onValueChanged.AddListener(v => { GameSettings.Volume = v; GameSettings.Apply(); });

            UIKit.Label(setCard, "Charge-meter speed (higher = harder timing)", 22, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            // The charge-meter slider runs from 0.4 to 3 and has no change listener here, unlike
            // volume.
            _powerSlider = UIKit.Slider(setCard, GameSettings.PowerSpeed, 0.4f, 3f, 34);

            // Display mode: fullscreen vs windowed (F11 toggles it too).
            UIKit.Label(setCard, "Display (or press F11)", 22, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            // The fullscreen and privacy buttons follow the same pattern as remember-me: created
            // with no caption, then captioned by their Update…Label method once the field is set.
            _fullscreenBtn = UIKit.Button(setCard, "", ToggleFullscreen, 50);
            UpdateFullscreenLabel();

            // Privacy toggle: appear invisible online.
            UIKit.Label(setCard, "Privacy", 22, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            _invisBtn = UIKit.Button(setCard, "", ToggleInvisible, 50);
            UpdateInvisibleLabel();

            // BACK saves settings before returning to the main screen.
            UIKit.Button(setCard, "BACK", () => { SaveSettings(); Show(Screen.Main); }, 60);

            // account
            UIKit.Label(setCard, "Account", 22, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);
            // LOG OUT also saves settings first, then signs out through LogOut.
            UIKit.Button(setCard, "LOG OUT", () => { SaveSettings(); LogOut(); }, 50);

            // quit is last
            UIKit.Button(setCard, "QUIT", Quit, 50);

            // ---------------- lobby ----------------
            _pLobby = UIKit.ScreenPanel(_root, "Lobby").gameObject;
            var lobbyCard = UIKit.Card(_pLobby.transform, width: 560);
            UIKit.Label(lobbyCard, "FINDING OPPONENT…", 44, Color.white, TextAnchor.MiddleCenter);
            _lobbyStatus = UIKit.Label(lobbyCard, "connecting", 24, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleCenter);
            // CANCEL leaves matchmaking through LeaveMatch before showing the main screen.
            UIKit.Button(lobbyCard, "CANCEL", () => { LeaveMatch(); Show(Screen.Main); }, 60);

            // ---------------- username setup ----------
            // The identity is your Name#tag.
            _pUsername = UIKit.ScreenPanel(_root, "Username").gameObject;
            var unCard = UIKit.Card(_pUsername.transform, width: 560);
            UIKit.Label(unCard, "CHOOSE A USERNAME", 42, UIKit.Accent, TextAnchor.MiddleCenter);
            UIKit.Label(unCard, "How other players see you — you'll get a unique #tag (e.g. PogFan#7).",
                20, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleCenter);
            // The placeholder states the same rule that DoSetUsername enforces: 3 to 16 letters,
            // digits or underscores.
            _usernameField = UIKit.Input(unCard, "", 50, "3–16 letters, digits, _");
            _usernameStatus = UIKit.Label(unCard, "", 20, new Color(0.95f, 0.8f, 0.5f), TextAnchor.MiddleCenter);
            // Both CONFIRM and Enter in the field pass firstRun true, so a success moves on to the
            // main screen; _settingBusy inside DoSetUsername stops a second request while one is
            // in flight.
            UIKit.Button(unCard, "CONFIRM", () => StartCoroutine(DoSetUsername(_usernameField, _usernameStatus, true)), 60);
            _usernameField.onSubmit.AddListener(_ => StartCoroutine(DoSetUsername(_usernameField, _usernameStatus, true)));

            // ---------------- match HUD ----------------
            _pHud = UIKit.FullPanel(_root, "Hud", new Color(0, 0, 0, 0)).gameObject;

            // top center: whose turn (+ turn clock and score)
            var turnBar = UIKit.Column(_pHud.transform, width: 720, spacing: 4);
            var turnRt = (RectTransform)turnBar.transform;
            turnRt.pivot = new Vector2(0.5f, 1f);
            turnRt.anchorMin = turnRt.anchorMax = new Vector2(0.5f, 1f);
            // The turn column hangs from the top centre, 24 units down; its three labels show the
            // turn, clock and score in that order.
            turnRt.anchoredPosition = new Vector2(0f, -24f);
            _hudTurn = UIKit.Label(turnBar, "—", 40, Color.white, TextAnchor.MiddleCenter);
            _hudClock = UIKit.Label(turnBar, "", 30, new Color(0.8f, 0.85f, 0.9f), TextAnchor.MiddleCenter);
            _hudScore = UIKit.Label(turnBar, "", 26, new Color(0.8f, 0.85f, 0.9f), TextAnchor.MiddleCenter);

            // flat dark banner hugging the text
            UIKit.PanelBehind(turnRt, new Color(0.04f, 0.03f, 0.07f, 0.55f), 30, 12);

            // bottom center: controls hint (+ any active tilt/extras)
            var hintBar = UIKit.Column(_pHud.transform, width: 1100, spacing: 4);
            var hintRt = (RectTransform)hintBar.transform;
            hintRt.pivot = new Vector2(0.5f, 0f);
            hintRt.anchorMin = hintRt.anchorMax = new Vector2(0.5f, 0f);
            // The hint column sits on the bottom edge, 24 units up, and grows upwards because its
            // pivot is at the bottom.
            hintRt.anchoredPosition = new Vector2(0f, 24f);
            // Touch gets its own hint — the desktop one described mouse-hold
            // controls.
            _hudHint = UIKit.Label(hintBar,
                PlayerInputRouter.TouchMode
                    ? "DRAG the board to aim · hold SLAM to charge, release to throw · drag the pad for spin · pinch = zoom · two-finger drag = orbit"
                    : "Move mouse to aim · hold LMB to charge, release to throw · RMB drag = spin · Q/E tilt slammer · scroll = zoom · MMB or Alt/Option-drag = orbit",
                22, new Color(0.75f, 0.8f, 0.85f), TextAnchor.MiddleCenter);
            // _hudTilt starts empty and uses the accent colour so extra status stands out beneath
            // the control hint.
            _hudTilt = UIKit.Label(hintBar, "", 22, UIKit.Accent, TextAnchor.MiddleCenter);

            // power meter, just above the hint
            var powerRow = UIKit.Column(_pHud.transform, width: 460, spacing: 4);
            var powerRt = (RectTransform)powerRow.transform;
            powerRt.pivot = new Vector2(0.5f, 0f);
            powerRt.anchorMin = powerRt.anchorMax = new Vector2(0.5f, 0f);
            // The power meter row starts 78 units above the bottom, above the hint column placed
            // at 24.
            powerRt.anchoredPosition = new Vector2(0f, 78f);
            _powerCaption = UIKit.Label(powerRow, "STRENGTH", 18, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleCenter);
            _powerFill = UIKit.Bar(powerRow, new Color(0.3f, 0.8f, 0.4f), 30);
            _spinLabel = UIKit.Label(powerRow, "", 18, new Color(0.7f, 0.78f, 0.85f), TextAnchor.MiddleCenter);
            UIKit.PanelBehind(powerRt, new Color(0.04f, 0.03f, 0.07f, 0.55f), 24, 12);
            // _powerRow keeps the whole meter block, caption and spin text included, as one
            // GameObject.
            _powerRow = powerRow.gameObject;

            // spin pad — the dot shows the spin value
            var pad = new GameObject("SpinPad", typeof(RectTransform), typeof(Image));
            pad.transform.SetParent(_pHud.transform, false);
            var padRt = (RectTransform)pad.transform;
            padRt.anchorMin = padRt.anchorMax = new Vector2(0.5f, 0f);
            padRt.pivot = new Vector2(0.5f, 0f);
            // The spin pad sits 160 units above the bottom, above the power row, and is 120 square
            // in the desktop layout.
            padRt.anchoredPosition = new Vector2(0f, 160f);
            padRt.sizeDelta = new Vector2(120, 120);
            var padImg = pad.GetComponent<Image>();
            padImg.sprite = UISkin.RoundedFrame(); padImg.type = Image.Type.Sliced;
            padImg.color = new Color(0.06f, 0.05f, 0.1f, 0.82f);
            // Two thin AddLine strips, 116×2 and 2×116, draw a cross through the 120-unit pad,
            // marking zero spin at its centre.
            AddLine(padRt, new Vector2(116, 2));
            AddLine(padRt, new Vector2(2, 116));
            var dot = new GameObject("SpinDot", typeof(RectTransform), typeof(Image));
            dot.transform.SetParent(pad.transform, false);
            _spinDot = (RectTransform)dot.transform;
            _spinDot.anchorMin = _spinDot.anchorMax = new Vector2(0.5f, 0.5f);
            _spinDot.pivot = new Vector2(0.5f, 0.5f);
            // The 16-unit dot is anchored and pivoted at the pad's centre, so an anchoredPosition
            // of zero puts it on the cross.
            _spinDot.sizeDelta = new Vector2(16, 16);
            dot.GetComponent<Image>().color = UIKit.Accent;
            // _spinPad is assigned in both input modes; the touch branch below only enlarges the
            // same object and adds a drag handler to it.
            _spinPad = pad;
            // Touch only: bigger pad with a drag handler on it, plus the in-match SLAM /
            // tilt buttons wired through PlayerInputRouter's UI-override seam
            // (UiChargeHeld/UiTiltUp/UiTiltDown). Mouse/keyboard players never see or
            // instantiate any of this.
            if (PlayerInputRouter.TouchMode)
            {
                // The touch pad grows to 170 square and becomes a raycast target, so pointer
                // events reach the SpinPadTouch component added to it.
                padRt.sizeDelta = new Vector2(170, 170);
                padImg.raycastTarget = true;
                var drag = pad.AddComponent<SpinPadTouch>();
                // Each drag reports an offset that is passed straight to _view.SetSpinDirect; the
                // null-conditional call skips it when no view exists.
                drag.onSpin = off =>
                {
                    _view?.SetSpinDirect(off);
                };

                // SLAM hold button (bottom right).
                {
                    // HoldButton reports press and release separately, which a Button's single
                    // onClick cannot do; SLAM needs both to start and end a charge.
                    var slamGo = new GameObject("SlamBtn", typeof(RectTransform), typeof(Image), typeof(HoldButton));
                    var slamRt = (RectTransform)slamGo.transform;
                    slamRt.SetParent(_pHud.transform, false);
                    slamRt.anchorMin = slamRt.anchorMax = new Vector2(1f, 0f);
                    slamRt.pivot = new Vector2(1f, 0f);
                    // Pivot and anchor at the bottom-right corner put the 190-unit button 30 units
                    // from the right and 130 up from the bottom.
                    slamRt.anchoredPosition = new Vector2(-30, 130);
                    slamRt.sizeDelta = new Vector2(190, 190);
                    var slamImg = slamGo.GetComponent<Image>();
                    slamImg.sprite = UISkin.RoundedFrame(46, 4); slamImg.type = Image.Type.Sliced;
                    slamImg.color = UISkin.Primary;
                    var slamLbl = UIKit.Label(slamGo.transform, "SLAM", 44, UISkin.Ink, TextAnchor.MiddleCenter);
                    UIKit.Stretch(slamLbl.rectTransform);
                    slamLbl.font = UIKit.FontBold;
                    slamLbl.raycastTarget = false;
                    var slamHold = slamGo.GetComponent<HoldButton>();
                    // Pressing sets _view.Input.UiChargeHeld and releasing clears it. Both
                    // handlers check _view and _view.Input first, so touches with no view attached
                    // do nothing.
                    slamHold.onDown = () => { if (_view != null && _view.Input != null) _view.Input.UiChargeHeld = true; };
                    slamHold.onUp = () => { if (_view != null && _view.Input != null) _view.Input.UiChargeHeld = false; };
                    _slamBtn = slamGo;
                }

                // TILT hold-buttons (bottom left) drive the router's UiTiltDown/UiTiltUp.
                _tiltBtns = new GameObject("TiltBtns", typeof(RectTransform));
                var tilt = (RectTransform)_tiltBtns.transform;
                // TiltBtn builds one 100×100 hold button inside the container at horizontal offset
                // x, and wires press to set(true) and release to set(false).
                GameObject TiltBtn(string label, float x, Action<bool> set)
                {
                    var go = new GameObject("Tilt" + label, typeof(RectTransform), typeof(Image), typeof(HoldButton));
                    var rt = (RectTransform)go.transform;
                    rt.SetParent(tilt, false);
                    // Each button is anchored and pivoted at the container's left-middle, so x
                    // alone sets how far it sits from the container's left edge.
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                    rt.pivot = new Vector2(0f, 0.5f);
                    rt.anchoredPosition = new Vector2(x, 0);
                    rt.sizeDelta = new Vector2(100, 100);
                    var img = go.GetComponent<Image>();
                    img.sprite = UISkin.RoundedFrame(); img.type = Image.Type.Sliced;
                    img.color = new Color(0.1f, 0.09f, 0.14f, 0.92f);
                    var lbl = UIKit.Label(go.transform, label, 40, new Color(0.95f, 0.93f, 0.87f), TextAnchor.MiddleCenter);
                    UIKit.Stretch(lbl.rectTransform);
                    lbl.font = UIKit.FontBold;
                    lbl.raycastTarget = false;
                    var hold = go.GetComponent<HoldButton>();
                    hold.onDown = () => set(true);
                    hold.onUp = () => set(false);
                    return go;
                }

                // two buttons in a row: −  +
                tilt.SetParent(_pHud.transform, false);
                tilt.anchorMin = tilt.anchorMax = new Vector2(0f, 0f);
                tilt.pivot = new Vector2(0f, 0f);
                // The container is anchored at the bottom-left corner, 30 units in and 130 up,
                // mirroring the SLAM button's place on the right.
                tilt.anchoredPosition = new Vector2(30, 130);
                tilt.sizeDelta = new Vector2(220, 100);
                // "−" drives UiTiltDown and "+" drives UiTiltUp. At offsets 0 and 112 with 100
                // width each, the pair spans 212 units with a 12-unit gap inside the 220-wide
                // container.
                TiltBtn("−", 0f, v => { if (_view != null && _view.Input != null) _view.Input.UiTiltDown = v; });
                TiltBtn("+", 112f, v => { if (_view != null && _view.Input != null) _view.Input.UiTiltUp = v; });
                // A negative top inset of -22 with a 20-unit height places the "TILT" caption just
                // above the container, from 22 to 2 units over its top edge.
                UIKit.Label(tilt, "TILT", 16, new Color(0.7f, 0.75f, 0.8f), TextAnchor.UpperCenter).rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -22, 20);
            }

            // chat — bottom-left
            var chat = UIKit.Column(_pHud.transform, width: 520, spacing: 6);
            var chatRt = (RectTransform)chat.transform;
            chatRt.pivot = new Vector2(0f, 0f);
            chatRt.anchorMin = chatRt.anchorMax = new Vector2(0f, 0f);
            chatRt.anchoredPosition = new Vector2(24f, 110f);
            _chatLog = UIKit.Label(chat, "", 20, new Color(0.85f, 0.9f, 0.95f), TextAnchor.LowerLeft);
            // The chat log gets a fixed preferred height of 150 so the column keeps its size as
            // messages come and go.
            _chatLog.GetComponent<LayoutElement>().preferredHeight = 150;
            _chatInput = UIKit.Input(chat, "", 50);
            // Pressing Enter in the chat input hands the text to OnChatSubmit.
            _chatInput.onSubmit.AddListener(OnChatSubmit);
            UIKit.PanelBehind(chatRt, new Color(0.04f, 0.03f, 0.07f, 0.5f), 18, 12);
            // _chatRow keeps the whole chat column, log and input together, as one GameObject.
            _chatRow = chat.gameObject;

            // MENU button, top-right (asks before leaving)
            var exitCol = UIKit.Column(_pHud.transform, width: 160, spacing: 4);
            var exitRt = (RectTransform)exitCol.transform;
            exitRt.pivot = new Vector2(1f, 1f);
            exitRt.anchorMin = exitRt.anchorMax = new Vector2(1f, 1f);
            exitRt.anchoredPosition = new Vector2(-16, -16);
            // The MENU button goes through ConfirmExit rather than leaving at once.
            UIKit.Button(exitCol, "MENU", ConfirmExit, 44);

            // Practice controls — top-left.
            var stackCard = UIKit.Column(_pHud.transform, width: 260, spacing: 4);
            var stackRt = (RectTransform)stackCard.transform;
            stackRt.pivot = new Vector2(0f, 1f);
            stackRt.anchorMin = stackRt.anchorMax = new Vector2(0f, 1f);
            stackRt.anchoredPosition = new Vector2(20, -20);
            // The label's starting text repeats the slider's initial value of 12, because the
            // change listener is added afterwards and only updates the label on later moves.
            _stackLabel = UIKit.Label(stackCard, "STACK SIZE: 12", 20, new Color(0.8f, 0.85f, 0.9f), TextAnchor.MiddleCenter);
            // The stack slider runs from 1 to 20, and wholeNumbers on the next line snaps it to
            // integers.
            _stackSlider = UIKit.Slider(stackCard, 12, 1f, 20f, 34);
            _stackSlider.wholeNumbers = true;
            _stackSlider.onValueChanged.AddListener(v =>
            {
                // The value arrives as a float even with wholeNumbers on, so it is rounded to an
                // int before it reaches the label and SetPracticeCount.
                int n = Mathf.RoundToInt(v);
                if (_stackLabel != null) _stackLabel.text = "STACK SIZE: " + n;
                _view?.SetPracticeCount(n);
            });
            // REDUCE flips _practiceReduce, rewrites its own caption to ON or OFF, and passes the
            // new mode to the view. The handler reads _reduceBtn, which this statement assigns, so
            // it only works from the first click on.
            _reduceBtn = UIKit.Button(stackCard, "REDUCE: OFF", () =>
            {
                _practiceReduce = !_practiceReduce;
                var txt = _reduceBtn != null ? _reduceBtn.GetComponentInChildren<Text>() : null;
                if (txt != null) txt.text = "REDUCE: " + (_practiceReduce ? "ON" : "OFF");
                _view?.SetPracticeReduceMode(_practiceReduce);
            }, 40);
            {
                var resetNote = UIKit.Label(stackCard, "won pogs leave the stack; refills when empty",
                    14, UISkin.TextDim, TextAnchor.MiddleCenter);
                // The explanatory note is held to 20 units of height so the small text does not
                // stretch the practice column.
                resetNote.GetComponent<LayoutElement>().preferredHeight = 20;
            }
            UIKit.PanelBehind(stackRt, new Color(0.04f, 0.03f, 0.07f, 0.55f), 18, 12);
            // _stackRow holds the practice column (slider, reduce toggle and note) as one
            // GameObject.
            _stackRow = stackCard.gameObject;

            // last throws (practice only)
            var logCard = UIKit.Column(_pHud.transform, width: 240, spacing: 4);
            var logRt = (RectTransform)logCard.transform;
            logRt.pivot = new Vector2(1f, 1f);
            logRt.anchorMin = logRt.anchorMax = new Vector2(1f, 1f);
            // The recent-throws card hangs from the top-right corner at -76, below the MENU column
            // that starts at -16.
            logRt.anchoredPosition = new Vector2(-16f, -76f);
            UIKit.Label(logCard, "RECENT THROWS", 18, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleCenter);
            _practiceLog = UIKit.Label(logCard, "—", 20, new Color(0.9f, 0.93f, 0.97f), TextAnchor.UpperRight);
            // A preferred height of 240 reserves room for several lines of throws, and the label
            // is top-right aligned so lines start at the top.
            _practiceLog.GetComponent<LayoutElement>().preferredHeight = 240;
            UIKit.PanelBehind(logRt, new Color(0.04f, 0.03f, 0.07f, 0.55f), 16, 12);
            _practiceLogPanel = logCard.gameObject;
            // The recent-throws panel starts hidden.
            _practiceLogPanel.SetActive(false);

            // Slammer preview panel — right-center
            var handCard = UIKit.Column(_pHud.transform, width: 190, spacing: 6);
            var handRt = (RectTransform)handCard.transform;
            handRt.pivot = new Vector2(1f, 0.5f);
            handRt.anchorMin = handRt.anchorMax = new Vector2(1f, 0.5f);
            handRt.anchoredPosition = new Vector2(-16f, 0f);
            UIKit.Label(handCard, "SLAMMER", 18, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleCenter);
            // _hudSlammerRow is an inner column 178 wide inside the 190-wide card, with 6-unit
            // spacing.
            _hudSlammerRow = UIKit.Column(handCard, 178f, 6f);
            UIKit.PanelBehind(handRt, new Color(0.04f, 0.03f, 0.07f, 0.55f), 16, 12);
            _hudSlammerPanel = handCard.gameObject;
            // The slammer preview panel starts hidden, like the practice log.
            _hudSlammerPanel.SetActive(false);

            // ---------------- collection ----------------
            _pCollection = UIKit.ScreenPanel(_root, "Collection").gameObject;
            BannerLabel(_pCollection.transform, "COLLECTION", 44, UIKit.Accent, 18, 56);
            // The collection's BACK calls CollectionBack rather than Show(Screen.Main), which
            // every other screen's BACK here uses.
            CornerButton(_pCollection.transform, "BACK", new Vector2(0, 1), new Vector2(16, -16), new Vector2(BottomBarH, 44), CollectionBack);
            CornerButton(_pCollection.transform, "REDEEM CODE", new Vector2(1, 1), new Vector2(-16, -16), new Vector2(220, 44), OpenRedeem);
            // The two tabs sit 82 units either side of centre and switch tabs through SetCollTab
            // with index 0 for pogs and 1 for slammers.
            _collTabPogs = TabButton(_pCollection.transform, "POGS", -82, () => SetCollTab(0));
            _collTabSlam = TabButton(_pCollection.transform, "SLAMMERS", 82, () => SetCollTab(1));
            // Tab styling starts with POGS marked active and SLAMMERS inactive, which should match
            // the tab SetCollTab treats as current.
            StyleTab(_collTabPogs, true); StyleTab(_collTabSlam, false);
            _collectionStatus = UIKit.Label(_pCollection.transform, "", 20, new Color(0.8f, 0.85f, 0.9f), TextAnchor.UpperCenter);
            // The status line sits 118 units below the top and is 28 tall, under the banner and
            // tabs.
            _collectionStatus.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 118, 28);

            // search (Pogs tab) — top-right, under the corner button
            _collSearch = UIKit.Input(_pCollection.transform, "", 38, "search pogs by name…");
            var collSearchRt = (RectTransform)_collSearch.transform;
            // The search box is pinned to the top-right corner at y -70. The REDEEM CODE button
            // above it ends at -60 (16 down plus 44 tall), so the two are 10 units apart.
            collSearchRt.pivot = new Vector2(1, 1);
            collSearchRt.anchorMin = collSearchRt.anchorMax = new Vector2(1, 1);
            collSearchRt.anchoredPosition = new Vector2(-16, -70);
            collSearchRt.sizeDelta = new Vector2(260, 38);
            // Only the typed text's font is shrunk to 17; the null check covers an input with no
            // text component.
            if (_collSearch.textComponent != null) _collSearch.textComponent.fontSize = 17;
            // Each edit stores the trimmed text, with null treated as empty, in _collSearchText,
            // then goes through DebounceCollectionRebuild rather than rebuilding the list
            // directly.
            _collSearch.onValueChanged.AddListener(s => { _collSearchText = (s ?? "").Trim(); DebounceCollectionRebuild(); });

            // The collection list is a vertical scroll column placed in the region Body returns
            // for this panel.
            _collectionContent = UIKit.ScrollColumn(Body(_pCollection.transform, 154, 24));

            // ---------------- deck builder ----------------
            _pDeck = UIKit.ScreenPanel(_root, "Deck").gameObject;
            BannerLabel(_pDeck.transform, "DECK", 44, UIKit.Accent, 14, 50);
            // Deck BACK returns straight to the main screen, while SAVE in the opposite corner
            // calls SaveDeckNow.
            CornerButton(_pDeck.transform, "BACK", new Vector2(0, 1), new Vector2(16, -16), new Vector2(BottomBarH, 44), () => Show(Screen.Main));
            CornerButton(_pDeck.transform, "SAVE", new Vector2(1, 1), new Vector2(-16, -16), new Vector2(BottomBarH, 44), SaveDeckNow);
            // The card count and status banners sit at 64 and 92 units down, under the 44-point
            // DECK title.
            _deckCount = BannerLabel(_pDeck.transform, "", 22, Color.white, 64, 26);
            _deckStatus = BannerLabel(_pDeck.transform, "", 17, new Color(0.95f, 0.8f, 0.5f), 92, 22);

            // The collection column spans the left half of the panel (x anchors 0 to 0.5) and the
            // deck column the right half (0.5 to 1). Both share a top inset of 122 and a bottom
            // inset of 156.
            _deckCollContent = DeckCollectionColumn(_pDeck.transform, 0f, 0.5f, "COLLECTION — tap to add", topInset: 122, bottomInset: 156);
            _deckGrid = DeckColumn(_pDeck.transform, 0.5f, 1f, "YOUR DECK — tap to remove", topInset: 122, bottomInset: 156);

            // Slammer strip — tap to add/remove (up to 4); bottom strip
            var slamStrip = new GameObject("SlamStrip", typeof(RectTransform));
            var slamStripRt = (RectTransform)slamStrip.transform;
            slamStripRt.SetParent(_pDeck.transform, false);
            slamStripRt.anchorMin = new Vector2(0f, 0f);
            slamStripRt.anchorMax = new Vector2(1f, 0f);
            slamStripRt.pivot = new Vector2(0.5f, 0f);
            slamStripRt.offsetMin = new Vector2(24f, 16f);
            // The strip stretches across the panel with 24-unit side margins and rises from 16 to
            // 150 above the bottom edge, 6 units short of the columns' 156 bottom inset.
            slamStripRt.offsetMax = new Vector2(-24f, 150f); // ends just below the pog columns
            var slamStripTitleRt = UIKit.Label(slamStrip.transform, "SLAMMERS — tap to add/remove (up to 4)", 18, new Color(0.72f, 0.78f, 0.85f), TextAnchor.UpperCenter).rectTransform;
            slamStripTitleRt.anchorMin = new Vector2(0f, 1f);
            slamStripTitleRt.anchorMax = new Vector2(1f, 1f);
            slamStripTitleRt.pivot = new Vector2(0.5f, 1f);
            // The title takes the top 26 units of the strip.
            slamStripTitleRt.offsetMin = new Vector2(0f, -26f);
            slamStripTitleRt.offsetMax = new Vector2(0f, 0f);
            var deckSlamGridHost = new GameObject("SlamGridHost", typeof(RectTransform));
            var deckSlamGridHostRt = (RectTransform)deckSlamGridHost.transform;
            deckSlamGridHostRt.SetParent(slamStrip.transform, false);
            deckSlamGridHostRt.anchorMin = Vector2.zero;
            deckSlamGridHostRt.anchorMax = Vector2.one;
            deckSlamGridHostRt.offsetMin = Vector2.zero;
            // The grid host fills the strip except its top 30 units, leaving a 4-unit gap under
            // the 26-unit title.
            deckSlamGridHostRt.offsetMax = new Vector2(0f, -30f);
            // Slammers are laid out as a scrolling grid of 108×108 cells with 10-unit spacing.
            _deckSlammerStrip = UIKit.ScrollGrid(deckSlamGridHostRt, new Vector2(108, 108), new Vector2(10, 10));

            // ---------------- commit screen ----
            _pCommit = UIKit.ScreenPanel(_root, "Commit").gameObject;
            // The commit title starts as "ROUND 1 of 4"; the status, count and clock banners below
            // it stack at 86, 144 and 172 units from the top.
            _commitTitle = BannerLabel(_pCommit.transform, "ROUND 1 of 4", 44, UIKit.Accent, 24, 54);
            _commitStatus = BannerLabel(_pCommit.transform, "", 22, new Color(0.85f, 0.88f, 0.93f), 86, 52);
            _commitCount = BannerLabel(_pCommit.transform, "", 20, Color.white, 144, 28);
            _commitClock = BannerLabel(_pCommit.transform, "", 26, new Color(0.97f, 0.75f, 0.3f), 172, 30);
            _commitGrid = UIKit.ScrollColumn(Body(_pCommit.transform, 184, 96));
            // The commit button is anchored at the bottom centre, 20 units up and 400 wide, and
            // calls DoCommit.
            _commitBtn = CornerButton(_pCommit.transform, "FIELD THESE POGS", new Vector2(0.5f, 0), new Vector2(0, 20), new Vector2(400, 56), DoCommit);
            // _commitBtnLabel keeps the button's Text so its caption can be changed without
            // another search.
            _commitBtnLabel = _commitBtn.GetComponentInChildren<Text>();
            // LEAVE on the commit screen goes through the same ConfirmExit prompt as the HUD's
            // MENU button.
            CornerButton(_pCommit.transform, "LEAVE", new Vector2(1, 1), new Vector2(-16, -16), new Vector2(BottomBarH, 44), ConfirmExit);

            // round-start banner overlay
            _pRoundBanner = UIKit.FullPanel(_root, "RoundBanner", new Color(0.03f, 0.02f, 0.06f, 0.78f)).gameObject;
            // The banner darkens the whole screen, but with raycasting off on its Image and its
            // text it never blocks clicks to widgets underneath.
            _pRoundBanner.GetComponent<Image>().raycastTarget = false;
            _roundBannerText = UIKit.Label(_pRoundBanner.transform, "ROUND 1", 80, UIKit.Accent, TextAnchor.MiddleCenter);
            UIKit.Stretch(_roundBannerText.rectTransform);
            _roundBannerText.raycastTarget = false;
            UIKit.Label(_pRoundBanner.transform, "get ready…", 28, new Color(0.85f, 0.88f, 0.93f), TextAnchor.LowerCenter)
                .rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 220, 40);
            // The round banner starts hidden.
            _pRoundBanner.SetActive(false);

            // ---------------- shop ----------------
            _pShop = UIKit.ScreenPanel(_root, "Shop").gameObject;
            BannerLabel(_pShop.transform, "SHOP", 44, UIKit.Accent, 18, 56);
            CornerButton(_pShop.transform, "BACK", new Vector2(0, 1), new Vector2(16, -16), new Vector2(BottomBarH, 44), () => Show(Screen.Main));
            _shopStatus = UIKit.Label(_pShop.transform, "", 24, new Color(0.95f, 0.85f, 0.45f), TextAnchor.UpperCenter);
            // The shop status line sits 74 units below the top and is 30 tall, between the title
            // and the list.
            _shopStatus.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 74, 30);
            _shopContent = UIKit.ScrollColumn(Body(_pShop.transform, 110, 24));

            // daily quests
            _pQuests = UIKit.ScreenPanel(_root, "Quests").gameObject;
            BannerLabel(_pQuests.transform, "DAILY QUESTS", 44, UIKit.Accent, 18, 56);
            CornerButton(_pQuests.transform, "BACK", new Vector2(0, 1), new Vector2(16, -16), new Vector2(BottomBarH, 44), () => Show(Screen.Main));
            _questsStatus = UIKit.Label(_pQuests.transform, "", 22, new Color(0.8f, 0.85f, 0.9f), TextAnchor.UpperCenter);
            {
                var qs = _questsStatus.rectTransform;
                qs.anchorMin = new Vector2(0f, 1f);
                qs.anchorMax = new Vector2(1f, 1f);
                qs.pivot = new Vector2(0.5f, 1f);
                // The quest status stretches across the panel with 40-unit side margins and covers
                // y -104 to -74, a 30-unit strip.
                qs.offsetMin = new Vector2(40f, -104f);
                qs.offsetMax = new Vector2(-40f, -74f);
                // Overflow in both directions lets long status text draw past that strip instead
                // of being cut off.
                _questsStatus.horizontalOverflow = HorizontalWrapMode.Overflow;
                _questsStatus.verticalOverflow = VerticalWrapMode.Overflow;
            }
            _questsContent = UIKit.ScrollColumn(Body(_pQuests.transform, 110, 24));

            // rewards path
            _pProgression = UIKit.ScreenPanel(_root, "Progression").gameObject;
            BannerLabel(_pProgression.transform, "REWARDS", 44, UIKit.Accent, 18, 56);
            CornerButton(_pProgression.transform, "BACK", new Vector2(0, 1), new Vector2(16, -16), new Vector2(BottomBarH, 44), () => Show(Screen.Main));
            _progHeader = UIKit.Label(_pProgression.transform, "", 24, UISkin.Primary, TextAnchor.UpperCenter);
            _progHeader.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 74, 30);
            _progStatus = UIKit.Label(_pProgression.transform, "", 17, new Color(0.8f, 0.85f, 0.9f), TextAnchor.UpperCenter);
            _progStatus.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 104, 24);
            // The rewards path is a horizontal ScrollRow; _progScroll is its ScrollRect, found by
            // searching up from the content.
            _progContent = UIKit.ScrollRow(Body(_pProgression.transform, 138, 24));
            _progScroll = _progContent.GetComponentInParent<ScrollRect>();
            // The arrow buttons at the middle of each side call ScrollProgPath with -0.34 and
            // +0.34 to step the path left or right.
            CornerButton(_pProgression.transform, "<", new Vector2(0, 0.5f), new Vector2(14, -10), new Vector2(58, 92), () => ScrollProgPath(-0.34f));
            CornerButton(_pProgression.transform, ">", new Vector2(1, 0.5f), new Vector2(-14, -10), new Vector2(58, 92), () => ScrollProgPath(0.34f));

            // news feed — read-only announcements
            _pNews = UIKit.ScreenPanel(_root, "News").gameObject;
            BannerLabel(_pNews.transform, "NEWS", 44, UIKit.Accent, 18, 56);
            CornerButton(_pNews.transform, "BACK", new Vector2(0, 1), new Vector2(16, -16), new Vector2(BottomBarH, 44), () => Show(Screen.Main));
            // The news status line is 26 tall, 76 units below the top, above the read-only list.
            _newsStatus = UIKit.Label(_pNews.transform, "", 18, new Color(0.8f, 0.85f, 0.9f), TextAnchor.UpperCenter);
            _newsStatus.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 76, 26);
            _newsContent = UIKit.ScrollColumn(Body(_pNews.transform, 112, 40));

            // ---------------- marketplace + swap ----------------
            BuildTradeUI();

            // ---------------- friends dock ----------------
            BuildSocialDock();

            // ---------------- pack reveal overlay ----------------
            _pReveal = UIKit.FullPanel(_root, "Reveal", new Color(0, 0, 0, 0.86f)).gameObject;
            var revealCol = UIKit.Column(_pReveal.transform, width: 820, spacing: 18);
            UIKit.Label(revealCol, "PACK OPENED!", 52, UISkin.Primary, TextAnchor.MiddleCenter);
            _revealStatus = UIKit.Label(revealCol, "", 22, new Color(0.85f, 0.9f, 0.95f), TextAnchor.MiddleCenter);
            // Pack contents go into a grid of 160×184 cells with 16-unit spacing.
            _revealContent = UIKit.GridSection(revealCol, new Vector2(160, 184), new Vector2(16, 16));
            // NICE! closes the overlay through CloseReveal; the overlay itself starts hidden.
            _revealNice = UIKit.Button(revealCol, "NICE!", CloseReveal, 56);
            _pReveal.SetActive(false);

            // ---------------- redeem codes ----------------
            _pRedeem = UIKit.FullPanel(_root, "Redeem", new Color(0, 0, 0, 0.8f)).gameObject;
            var rdCol = UIKit.Card(_pRedeem.transform, width: 520);
            UIKit.Label(rdCol, "REDEEM A CODE", 44, Color.white, TextAnchor.MiddleCenter);
            UIKit.Label(rdCol, "Enter a partner code to unlock a pog or a whole set.", 20, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleCenter);
            _redeemInput = UIKit.Input(rdCol, "", 50, "enter code");
            // Enter in the code field and the REDEEM button both start the same DoRedeem
            // coroutine.
            _redeemInput.onSubmit.AddListener(_ => StartCoroutine(DoRedeem()));
            UIKit.Button(rdCol, "REDEEM", () => StartCoroutine(DoRedeem()), 60);
            _redeemStatus = UIKit.Label(rdCol, "", 20, new Color(0.95f, 0.8f, 0.5f), TextAnchor.MiddleCenter);
            // CLOSE only deactivates the redeem overlay.
            UIKit.Button(rdCol, "CLOSE", () => _pRedeem.SetActive(false), 60);

            // ---------------- wager prematch confirm --
            _pWager = UIKit.FullPanel(_root, "WagerConfirm", new Color(0, 0, 0, 0.82f)).gameObject;
            var wagCol = UIKit.Card(_pWager.transform, width: 620);
            UIKit.Label(wagCol, "WAGER MATCH", 48, UISkin.Primary, TextAnchor.MiddleCenter);
            _wagerBody = UIKit.Label(wagCol, "", 22, new Color(0.85f, 0.9f, 0.95f), TextAnchor.MiddleCenter);
            _wagerStatus = UIKit.Label(wagCol, "", 20, new Color(0.95f, 0.8f, 0.5f), TextAnchor.MiddleCenter);
            // WAGER & PLAY hides the confirm overlay before starting the wager match through
            // StartWagerMatch.
            _wagerGoBtn = UIKit.Button(wagCol, "WAGER & PLAY", () => { _pWager.SetActive(false); StartWagerMatch(); }, 60);
            // CANCEL just hides the overlay; _wagerBody and _wagerStatus start empty.
            UIKit.Button(wagCol, "CANCEL", () => _pWager.SetActive(false), 60);
            _pWager.SetActive(false);

            // ---------------- how to play (opened from the "?" button) ----
            _pHowTo = UIKit.FullPanel(_root, "HowTo", new Color(0, 0, 0, 0.85f)).gameObject;
            // The how-to card is 780 wide; the second argument is passed through to UIKit.Card as
            // it stands.
            var htCol = UIKit.Card(_pHowTo.transform, 780, 8);
            var instGrey = new Color(0.72f, 0.77f, 0.83f);
            UIKit.Label(htCol, "HOW TO PLAY", 48, UISkin.Primary, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "Lob your slammer onto the pile.", 24, Color.white, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "Pogs you knock FACE-DOWN are won.", 24, Color.white, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "AIM — move the mouse", 20, instGrey, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "POWER — hold LMB, release at the strength you want", 20, instGrey, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "SPIN — hold RMB and drag      SLAMMER TILT — Q / E", 20, instGrey, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "CAMERA — scroll to zoom · middle-drag or Alt-drag to orbit", 20, instGrey, TextAnchor.MiddleCenter);
            // Each line of the rules text is a separate centred label, so a long sentence is split
            // over two labels here.
            UIKit.Label(htCol, "MATCHES are best-of-4 rounds: each round you choose HOW MANY pogs to bring (wager mode", 20, Color.white, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "picks specific pogs), then take turns slamming. Most pogs won across all rounds takes the match.", 20, Color.white, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "TURN CLOCK — slam before it hits zero or you forfeit the match", 20, instGrey, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "DECK — the pogs you bring form the pile you play on", 20, Color.white, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "COINS — earned each match; spend them in the SHOP on packs", 20, Color.white, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "WAGER — risk real pogs to win your opponent's", 20, Color.white, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "PRACTICE is free play (no rewards).", 18, instGrey, TextAnchor.MiddleCenter);
            UIKit.Label(htCol, "PLAY finds an opponent — or invite a friend from the dock (bottom-right).", 18, instGrey, TextAnchor.MiddleCenter);
            // GOT IT hides the how-to overlay, which starts hidden and is opened from the "?"
            // button on the main menu.
            UIKit.Button(htCol, "GOT IT", () => _pHowTo.SetActive(false), 60);
            _pHowTo.SetActive(false);

            // ---------------- play mode chooser (the nav column's single PLAY button) --
            _pPlayChoose = UIKit.FullPanel(_root, "PlayChoose", new Color(0, 0, 0, 0.82f)).gameObject;
            var ptCol = UIKit.Card(_pPlayChoose.transform, 580, 8);
            var ptGrey = new Color(0.72f, 0.77f, 0.83f);
            UIKit.Label(ptCol, "PLAY", 48, UISkin.Primary, TextAnchor.MiddleCenter);
            // Each choice hides the chooser before acting. QUICKMATCH calls StartQuickMatch(false,
            // null, null), the same call REMATCH uses on the results card.
            UIKit.Button(ptCol, "QUICKMATCH", () => { _pPlayChoose.SetActive(false); StartQuickMatch(false, null, null); }, 60);
            UIKit.Label(ptCol, "Find a random opponent — casual, no pogs at risk.", 18, ptGrey, TextAnchor.MiddleCenter);
            // WAGER MATCH does not start a match itself; it opens the wager confirm overlay built
            // above.
            UIKit.Button(ptCol, "WAGER MATCH", () => { _pPlayChoose.SetActive(false); OpenWagerConfirm(); }, 60);
            UIKit.Label(ptCol, "Risk real pogs to win your opponent's.", 18, ptGrey, TextAnchor.MiddleCenter);
            UIKit.Button(ptCol, "PRACTICE", () => { _pPlayChoose.SetActive(false); StartPractice(); }, 60);
            UIKit.Label(ptCol, "Offline free play — no rewards.", 18, ptGrey, TextAnchor.MiddleCenter);
            UIKit.Button(ptCol, "CANCEL", () => _pPlayChoose.SetActive(false), 60);
            _pPlayChoose.SetActive(false);

            // ---------------- leave dialog ----------------
            _pForfeit = UIKit.FullPanel(_root, "Forfeit", new Color(0, 0, 0, 0.82f)).gameObject;
            var fortCol = UIKit.Card(_pForfeit.transform, width: 600);
            UIKit.Label(fortCol, "LEAVE MATCH?", 46, new Color(0.95f, 0.6f, 0.5f), TextAnchor.MiddleCenter);
            _forfeitBody = UIKit.Label(fortCol, "", 24, new Color(0.85f, 0.9f, 0.95f), TextAnchor.MiddleCenter);
            // LEAVE & FORFEIT hides the dialog before ExitToMenu; KEEP PLAYING only hides it.
            UIKit.Button(fortCol, "LEAVE & FORFEIT", () => { _pForfeit.SetActive(false); ExitToMenu(); }, 60);
            UIKit.Button(fortCol, "KEEP PLAYING", () => _pForfeit.SetActive(false), 60);
            _pForfeit.SetActive(false);

            // ---------------- match invite overlay ----------------
            _pInvite = UIKit.FullPanel(_root, "Invite", new Color(0, 0, 0, 0.82f)).gameObject;
            var invCol = UIKit.Card(_pInvite.transform, width: 600);
            UIKit.Label(invCol, "MATCH INVITE", 46, UISkin.Primary, TextAnchor.MiddleCenter);
            _inviteText = UIKit.Label(invCol, "", 24, new Color(0.85f, 0.9f, 0.95f), TextAnchor.MiddleCenter);
            // ACCEPT and DECLINE are wired to AcceptInvitePrompt and DeclineInvitePrompt;
            // _inviteText starts empty.
            UIKit.Button(invCol, "ACCEPT", AcceptInvitePrompt, 60);
            UIKit.Button(invCol, "DECLINE", DeclineInvitePrompt, 60);
            _pInvite.SetActive(false);

            // ---------------- invite chooser (casual / wager) ----------------
            _pInviteSend = UIKit.FullPanel(_root, "InviteSend", new Color(0, 0, 0, 0.82f)).gameObject;
            var isCol = UIKit.Card(_pInviteSend.transform, width: 560);
            UIKit.Label(isCol, "CHALLENGE TO A MATCH", 44, UIKit.Accent, TextAnchor.MiddleCenter);
            _inviteSendText = UIKit.Label(isCol, "", 24, new Color(0.85f, 0.9f, 0.95f), TextAnchor.MiddleCenter);
            // The casual choice sends the mode string "CASUAL" and the wager choice sends "STAKES"
            // to SendInviteChosen.
            UIKit.Button(isCol, "CASUAL MATCH", () => SendInviteChosen("CASUAL"), 60);
            UIKit.Button(isCol, "WAGER MATCH", () => SendInviteChosen("STAKES"), 60);
            UIKit.Button(isCol, "CANCEL", () => _pInviteSend.SetActive(false), 60);
            _pInviteSend.SetActive(false);

            // ---------------- inspect (3D spin of a pog or the Slammer) ----------
            _pInspect = UIKit.FullPanel(_root, "Inspect", new Color(0.02f, 0.02f, 0.05f, 0.975f)).gameObject;
            var inspectImgGo = new GameObject("InspectRender", typeof(RectTransform), typeof(RawImage));
            var inspectImgRt = (RectTransform)inspectImgGo.transform;
            inspectImgRt.SetParent(_pInspect.transform, false);
            // The 700×700 RawImage is centred and nudged 28 units down, leaving room for the info
            // text at the top; it ignores raycasts.
            inspectImgRt.anchorMin = inspectImgRt.anchorMax = inspectImgRt.pivot = new Vector2(0.5f, 0.5f);
            inspectImgRt.sizeDelta = new Vector2(700, 700);
            inspectImgRt.anchoredPosition = new Vector2(0f, -28f);
            _inspectImg = inspectImgGo.GetComponent<RawImage>();
            _inspectImg.raycastTarget = false;
            _inspectInfo = UIKit.Label(_pInspect.transform, "", 34, Color.white, TextAnchor.UpperCenter);
            _inspectInfo.font = UIKit.FontBold;
            var inspectInfoRt = _inspectInfo.rectTransform;
            inspectInfoRt.anchorMin = new Vector2(0f, 1f);
            inspectInfoRt.anchorMax = new Vector2(1f, 1f);
            inspectInfoRt.pivot = new Vector2(0.5f, 1f);
            // The info text fills a strip from 26 to 112 units below the top with 40-unit side
            // margins; it wraps horizontally and may overflow vertically.
            inspectInfoRt.offsetMin = new Vector2(40f, -112f);
            inspectInfoRt.offsetMax = new Vector2(-40f, -26f);
            _inspectInfo.horizontalOverflow = HorizontalWrapMode.Wrap;
            _inspectInfo.verticalOverflow = VerticalWrapMode.Overflow;
            UIKit.Label(_pInspect.transform, "drag to rotate", 20, new Color(0.7f, 0.75f, 0.8f), TextAnchor.LowerCenter)
                .rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 80, 28);
            // CLOSE in the top-right corner calls CloseInspect.
            CornerButton(_pInspect.transform, "CLOSE", new Vector2(1, 1), new Vector2(-16, -16), new Vector2(160, 48), CloseInspect);

            // ---------------- results ----------------
            _pResults = UIKit.FullPanel(_root, "Results", new Color(0, 0, 0, 0.72f)).gameObject;
            var resCol = UIKit.Card(_pResults.transform, width: 540);
            _resultText = UIKit.Label(resCol, "", 60, Color.white, TextAnchor.MiddleCenter);
            // ADD FRIEND calls DoAddOpponent and starts hidden; _resultAddLabel keeps its Text so
            // the caption can change.
            _resultAddBtn = UIKit.Button(resCol, "ADD FRIEND", () => StartCoroutine(DoAddOpponent()), 60);
            _resultAddLabel = _resultAddBtn.GetComponentInChildren<Text>();
            _resultAddBtn.gameObject.SetActive(false);
            UIKit.Button(resCol, "REMATCH", () => StartQuickMatch(false, null, null), 60);
            // MAIN MENU leaves the match through LeaveMatch before showing the main screen, like
            // the lobby's CANCEL.
            UIKit.Button(resCol, "MAIN MENU", () => { LeaveMatch(); Show(Screen.Main); }, 60);

            // between-round recap — dims the battlefield until CONTINUE.
            _pRoundSummary = UIKit.FullPanel(_root, "RoundSummary", new Color(0, 0, 0, 0.74f)).gameObject;
            var rsCol = UIKit.Card(_pRoundSummary.transform, width: 460);
            _roundSummaryTitle = UIKit.Label(rsCol, "ROUND COMPLETE", 46, UIKit.Accent, TextAnchor.MiddleCenter);
            _roundSummaryText = UIKit.Label(rsCol, "", 30, Color.white, TextAnchor.MiddleCenter);
            // CONTINUE only clears _inRoundSummary and does not hide the panel itself;
            // _roundSummaryBtnText keeps the caption so it can be changed.
            var rsContinue = UIKit.Button(rsCol, "CONTINUE", () => _inRoundSummary = false, 60);
            _roundSummaryBtnText = rsContinue.GetComponentInChildren<Text>();

            // ---------------- boot screen ----------------
            _pBoot = UIKit.FullPanel(_root, "Boot", UISkin.Bg0).gameObject;
            // The boot screen reuses the main menu's Bg0 colour and backdrop.
            UIKit.Backdrop(_pBoot.transform);

            {
                var scrimGo = new GameObject("Scrim", typeof(RectTransform), typeof(Image));
                scrimGo.transform.SetParent(_pBoot.transform, false);
                UIKit.Stretch((RectTransform)scrimGo.transform);
                // The scrim covers the whole boot panel with a 55% dark tint to mute the backdrop,
                // and ignores raycasts.
                scrimGo.GetComponent<Image>().color = new Color(0.03f, 0.02f, 0.06f, 0.55f);
                scrimGo.GetComponent<Image>().raycastTarget = false;
                Sprite bootLogo = UISkin.LoadTexSprite("UI/logo");
                if (bootLogo != null)
                {
                    var logoGo = new GameObject("BootLogo", typeof(RectTransform), typeof(Image));
                    var logoRt = (RectTransform)logoGo.transform;
                    logoRt.SetParent(_pBoot.transform, false);
                    logoRt.anchorMin = logoRt.anchorMax = new Vector2(0.5f, 0.5f);
                    logoRt.pivot = new Vector2(0.5f, 0.5f);
                    logoRt.anchoredPosition = new Vector2(0f, 40f);
                    float bw = 560f;
                    // The boot logo is 560 wide and its height is derived from LogoAspect; an
                    // aspect of 2, for example, gives 560×280.
                    logoRt.sizeDelta = new Vector2(bw, bw / LogoAspect);
                    var bi = logoGo.GetComponent<Image>();
                    bi.sprite = bootLogo;
                    bi.preserveAspect = true;
                    bi.raycastTarget = false;
                }
                else
                {
                    // If the logo fails to load, a centred text wordmark takes its place.
                    UIKit.Label(_pBoot.transform, "SLAMLORDS", 86, UISkin.Primary, TextAnchor.MiddleCenter);
                }
                // The "loading…" caption sits 80 units above the bottom edge and is 30 tall.
                UIKit.Label(_pBoot.transform, "loading…", 24, UISkin.TextDim, TextAnchor.LowerCenter).rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 80, 30);
            }

            // A CanvasGroup gives the boot panel one alpha and interactable setting that applies
            // to it and all its children.
            _pBoot.AddComponent<CanvasGroup>();
        }

        void ToggleRemember()
        {
            // RememberMe is a static on AuthSession, so flipping it here affects everything that
            // reads it, and the caption is redrawn right after.
            AuthSession.RememberMe = !AuthSession.RememberMe;
            UpdateRememberLabel();
        }

        void UpdateRememberLabel()
        {
            var t = _rememberBtn != null ? _rememberBtn.GetComponentInChildren<Text>() : null;
            // The caption shows "[x]" or "[  ]" in front of "Remember me"; the null checks make
            // this a no-op before the button exists.
            if (t != null) t.text = (AuthSession.RememberMe ? "[x]" : "[  ]") + "  Remember me";
        }

        // Picks (or changes) the public name; the server adds the #tag.
        System.Collections.IEnumerator DoSetUsername(InputField field, Text status, bool firstRun)
        {
            // A request already in flight makes a second call return at once, with no message.
            if (_settingBusy) yield break;
            // A null field or null text becomes an empty string, which then fails the length
            // check.
            var name = field != null ? (field.text ?? "").Trim() : "";
            // The name is trimmed before it is checked, so " Pog_7 " is sent as "Pog_7". "ab"
            // fails on length and "pog fan" fails on the space. char.IsLetterOrDigit accepts
            // Unicode letters and digits, not just ASCII.
            if (name.Length < 3 || name.Length > 16 || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                if (status != null) status.text = "3–16 letters, digits, _";
                yield break;
            }
            // EnsureMenuClient runs before _menuClient is used on the following lines.
            EnsureMenuClient();
            // The busy flag is set before the first yield and cleared once the response arrives,
            // covering the whole network wait.
            _settingBusy = true;
            if (status != null) status.text = "saving…";
            UsernameResp r = null;
            // The callback stores the response in r; if it never runs, r stays null and the
            // failure branch below handles it.
            yield return _menuClient.SetUsername(name, x => r = x);
            _settingBusy = false;
            // Both a missing response and a non-empty error count as failure.
            if (r == null || !string.IsNullOrEmpty(r.error))
            {
                // The server's message is shown when there is one, otherwise a generic line;
                // r?.message avoids a null dereference when no response came back.
                if (status != null) status.text = string.IsNullOrEmpty(r?.message) ? "couldn't set name" : r.message;
                AudioKit.Error();
                yield break;
            }
            // The server-provided handle replaces _myHandle only when it is non-empty; otherwise
            // the old handle stays and is the one shown in the status.
            if (!string.IsNullOrEmpty(r.handle)) _myHandle = r.handle;
            if (status != null) status.text = "you are now " + _myHandle;
            AudioKit.Success();
            // UpdateMainWho refreshes the main menu's player label with the new handle.
            UpdateMainWho();
            // Only the first-run path leaves the username screen, for the main menu, and then may
            // open the how-to overlay through MaybeFirstRunHowTo.
            if (firstRun) { Show(Screen.Main); MaybeFirstRunHowTo(); }
        }

        void LogOut()
        {
            OnSessionExpired(); // the same sign-out, without the expiry note
            // Clearing _authStatus removes any sign-in message so the login screen starts blank.
            if (_authStatus != null) _authStatus.text = "";
        }

        /// <summary>
        /// Application.Quit closes a built player; in the Unity editor it does not stop play mode.
        /// </summary>
        void Quit() => Application.Quit();
    }
}
