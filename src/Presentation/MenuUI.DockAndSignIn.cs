/*
 * Builds and drives the menu's social dock, redeems promo codes, provides layout helpers for the
 * menu screens, and runs the email sign-in flow against a Supabase-style auth service.
 * BuildSocialDock creates three hidden objects: the Friends bar, the friends drawer and the chat
 * window. RefreshDock is the single place that decides their visibility and position, based on
 * login state, the current screen, _dockOpen and _chatFriendId. DoAuth, DoRefresh and
 * DoForgotPassword all send their requests through SupaPost. A successful sign-in reaches
 * OnAuthOk, which stores the session and starts AfterLogin; OnSessionExpired undoes that state and
 * returns to the login screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TorneRex.Data;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using TorneRex.Sim;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        // ----- Social UI: persistent bottom-right Friends bar + the drawer --------

        void BuildSocialDock()
        {
            // Bottom-right Friends bar; clicking it toggles the drawer above it.
            _dockBar = new GameObject("DockBar", typeof(RectTransform), typeof(Image), typeof(Button));
            // The bar's anchors and pivot all sit at the bottom-right corner, so anchoredPosition
            // (-16,16) places its bottom-right corner 16 units in from the screen's corner.
            var barRt = (RectTransform)_dockBar.transform;
            barRt.SetParent(_root, false);
            barRt.pivot = barRt.anchorMax = barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchoredPosition = new Vector2(-16f, 16f);
            barRt.sizeDelta = new Vector2(300f, 46f);
            var barImg = _dockBar.GetComponent<Image>();
            // Sliced mode keeps the rounded corners of the frame sprite undistorted when the image
            // is stretched to 300x46.
            barImg.sprite = UISkin.RoundedFrame(22, 3);
            barImg.type = Image.Type.Sliced;
            barImg.color = UISkin.Panel;
            var barBtn = _dockBar.GetComponent<Button>();
            barBtn.targetGraphic = barImg;
            // Button.colors returns a ColorBlock struct, so the copy is edited and then assigned
            // back; changes made to the copy alone would have no effect.
            var bc = barBtn.colors;
            bc.normalColor = UISkin.Panel;
            bc.highlightedColor = UISkin.PanelHi;
            bc.pressedColor = UISkin.Primary;
            bc.selectedColor = UISkin.Panel;
            bc.fadeDuration = 0.08f;
            barBtn.colors = bc;
            barBtn.onClick.AddListener(() => { AudioKit.Click(); ToggleDock(); });
            _dockBarLabel = UIKit.Label(_dockBar.transform, "FRIENDS", 22, new Color(0.96f, 0.94f, 0.88f), TextAnchor.MiddleLeft);
            var dblrt = (RectTransform)_dockBarLabel.transform;
            UIKit.Stretch(dblrt);
            // The label stretches over the whole bar with a 16-unit left inset and a 44-unit right
            // inset, which keeps the right end of the bar free of text.
            dblrt.offsetMin = new Vector2(16f, 0f);
            dblrt.offsetMax = new Vector2(-44f, 0f);
            _dockBarLabel.raycastTarget = false;
            AddBadge(barBtn);

            // Expandable friends drawer.
            _dockPanel = new GameObject("DockPanel", typeof(RectTransform), typeof(Image));
            var dprt = (RectTransform)_dockPanel.transform;
            dprt.SetParent(_root, false);
            dprt.pivot = dprt.anchorMax = dprt.anchorMin = new Vector2(1f, 0f);
            // The drawer uses the same corner anchor as the bar but sits at y 70. The bar occupies
            // 16 to 62 (16 + 46), which leaves an 8-unit gap between bar and drawer.
            dprt.anchoredPosition = new Vector2(-16f, 70f);
            dprt.sizeDelta = new Vector2(320f, 520f);
            var dpImg = _dockPanel.GetComponent<Image>();
            dpImg.sprite = UISkin.RoundedFrame(22, 3);
            dpImg.type = Image.Type.Sliced;
            dpImg.color = new Color(0.06f, 0.05f, 0.10f, 0.97f);

            var header = new GameObject("Header", typeof(RectTransform));
            var hrt = (RectTransform)header.transform;
            hrt.SetParent(dprt, false);
            hrt.anchorMin = new Vector2(0f, 1f); hrt.anchorMax = new Vector2(1f, 1f);
            hrt.pivot = new Vector2(0.5f, 1f);
            // The header spans from 10 to 92 units below the drawer's top edge and is inset 10
            // units on each side; its vertical layout stacks the add row above the status label.
            hrt.offsetMin = new Vector2(10f, -92f); hrt.offsetMax = new Vector2(-10f, -10f);
            var hvl = header.AddComponent<VerticalLayoutGroup>();
            hvl.spacing = 6f; hvl.childControlWidth = hvl.childControlHeight = true; hvl.childForceExpandWidth = true; hvl.childForceExpandHeight = false;

            var addRow = Row(header.transform, 42f);
            // The add field takes all the row width left after the fixed 64-unit ADD button,
            // because its flexibleWidth is 1.
            _friendAddField = UIKit.Input(addRow, "", 50, "Name#1234");
            var addFle = _friendAddField.GetComponent<LayoutElement>();
            addFle.flexibleWidth = 1f;
            addFle.preferredHeight = 42f;
            if (_friendAddField.textComponent != null) _friendAddField.textComponent.fontSize = 18;
            // Pressing Enter in the field and clicking ADD both start the same DoAddFriend
            // coroutine.
            _friendAddField.onSubmit.AddListener(_ => StartCoroutine(DoAddFriend()));
            RowButton(addRow, "ADD", 64f, () => StartCoroutine(DoAddFriend()));
            _friendStatus = UIKit.Label(header.transform, "Add a friend by their Name#tag", 14, new Color(0.7f, 0.75f, 0.8f), TextAnchor.MiddleLeft);

            var listHost = new GameObject("ListHost", typeof(RectTransform));
            var lrt = (RectTransform)listHost.transform;
            lrt.SetParent(dprt, false);
            lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
            // The friend list fills the drawer below the header. Its top offset of 100 clears the
            // header's 92 units plus an 8-unit gap, and it is inset 6 units on the other sides.
            lrt.offsetMin = new Vector2(6f, 6f); lrt.offsetMax = new Vector2(-6f, -100f);
            _friendsContent = UIKit.ScrollColumn(lrt, 5f, 6);

            // Separate floating window for when someone chats with you
            _chatWindow = new GameObject("ChatWindow", typeof(RectTransform), typeof(Image));
            var cwrt = (RectTransform)_chatWindow.transform;
            cwrt.SetParent(_root, false);
            cwrt.pivot = cwrt.anchorMax = cwrt.anchorMin = new Vector2(1f, 0f);
            // The chat window opens to the left of the dock column: 344 = 16 margin + 320 drawer
            // width + 8 gap, and it is anchored to the same bottom-right corner.
            cwrt.anchoredPosition = new Vector2(-344f, 16f);
            cwrt.sizeDelta = new Vector2(340f, 460f);
            var cwImg = _chatWindow.GetComponent<Image>();
            cwImg.sprite = UISkin.RoundedFrame(22, 3);
            cwImg.type = Image.Type.Sliced;
            cwImg.color = new Color(0.06f, 0.05f, 0.10f, 0.97f);

            var chatHeader = new GameObject("ChatHeader", typeof(RectTransform));
            var chrt = (RectTransform)chatHeader.transform;
            chrt.SetParent(cwrt, false);
            chrt.anchorMin = new Vector2(0f, 1f); chrt.anchorMax = new Vector2(1f, 1f);
            chrt.pivot = new Vector2(0.5f, 1f);
            // The chat header is a 40-unit strip along the top (from 8 to 48 below the top edge).
            // The title flexes to fill the width, and the three buttons keep fixed widths.
            chrt.offsetMin = new Vector2(8f, -48f); chrt.offsetMax = new Vector2(-8f, -8f);
            var chHl = chatHeader.AddComponent<HorizontalLayoutGroup>();
            chHl.spacing = 6f; chHl.childControlWidth = chHl.childControlHeight = true; chHl.childForceExpandWidth = false; chHl.childForceExpandHeight = true;
            _chatTitle = UIKit.Label(chatHeader.transform, "", 22, Color.white, TextAnchor.MiddleLeft);
            _chatTitle.GetComponent<LayoutElement>().flexibleWidth = 1f;
            RowButton(chatHeader.transform, "BLOCK", 66f, BlockChatFriend);
            RowButton(chatHeader.transform, "REMOVE", 80f, RemoveChatFriend);
            RowButton(chatHeader.transform, "X", 38f, CloseChatWindow);

            var msgsHost = new GameObject("Msgs", typeof(RectTransform));
            var mrt = (RectTransform)msgsHost.transform;
            mrt.SetParent(cwrt, false);
            mrt.anchorMin = Vector2.zero; mrt.anchorMax = Vector2.one;
            // The message area sits between the input row (bottom 52 units) and the header (top 48
            // units), with offsets of 56 and -52 that leave about 4 units of gap on each side.
            mrt.offsetMin = new Vector2(8f, 56f); mrt.offsetMax = new Vector2(-8f, -52f);
            _dmContent = UIKit.ScrollColumn(mrt, 6f, 6);
            // The ScrollRect that hosts the message column is kept in _dmScroll, looked up from
            // the content's parents.
            _dmScroll = _dmContent.GetComponentInParent<ScrollRect>();

            var inputRow = new GameObject("ChatInput", typeof(RectTransform));
            var ir = (RectTransform)inputRow.transform;
            ir.SetParent(cwrt, false);
            ir.anchorMin = new Vector2(0f, 0f); ir.anchorMax = new Vector2(1f, 0f);
            ir.pivot = new Vector2(0.5f, 0f);
            // The input row is pinned to the bottom edge and is 44 units tall, from 8 to 52 above
            // the bottom.
            ir.offsetMin = new Vector2(8f, 8f); ir.offsetMax = new Vector2(-8f, 52f);
            var irHl = inputRow.AddComponent<HorizontalLayoutGroup>();
            irHl.spacing = 6f; irHl.childControlWidth = irHl.childControlHeight = true; irHl.childForceExpandWidth = false; irHl.childForceExpandHeight = true;
            _dmInput = UIKit.Input(inputRow.transform, "", 50, "message…");
            var dmFle = _dmInput.GetComponent<LayoutElement>();
            dmFle.flexibleWidth = 1f;
            dmFle.preferredHeight = 44f;
            if (_dmInput.textComponent != null) _dmInput.textComponent.fontSize = 18;
            // Pressing Enter and clicking SEND both call SendDmNow.
            _dmInput.onSubmit.AddListener(_ => SendDmNow());
            RowButton(inputRow.transform, "SEND", 76f, SendDmNow);

            // All three pieces start hidden; only RefreshDock turns them on.
            _dockBar.SetActive(false);
            _dockPanel.SetActive(false);
            _chatWindow.SetActive(false);
        }

        /// <summary>
        /// Flips the drawer's open state. When opening, it calls WireSocial and resets the status
        /// hint before RefreshDock applies the new state.
        /// </summary>
        void ToggleDock()
        {
            _dockOpen = !_dockOpen;
            if (_dockOpen)
            {
                WireSocial();
                if (_friendStatus != null) _friendStatus.text = "Add a friend by their Name#tag";
            }
            RefreshDock();
        }

        /// <summary>
        /// Counts the friends flagged online. It returns 0 when _friendsData or its friends list is
        /// null.
        /// </summary>
        int CountOnline()
        {
            var n = 0;
            if (_friendsData?.friends != null)
                foreach (var f in _friendsData.friends)
                    if (f.online) n++;
            return n;
        }

        /// <summary>
        /// Applies the dock's visibility and placement. "Authed" means the player is logged in and
        /// on one of five menu screens: Main, Settings, Collection, Deck or Shop. On Main the bar
        /// is hidden, and the drawer and chat window are raised to y 152. Elsewhere the drawer sits
        /// at 70, just above the bar, and the chat window sits at 16.
        /// </summary>
        void RefreshDock()
        {
            var authed = AuthSession.LoggedIn && (_screen == Screen.Main || _screen == Screen.Settings
                || _screen == Screen.Collection || _screen == Screen.Deck || _screen == Screen.Shop);
            var onMain = _screen == Screen.Main;
            if (_dockBar != null) _dockBar.SetActive(authed && !onMain);
            const float panelY = 152f;
            if (_dockPanel != null)
            {
                _dockPanel.SetActive(authed && _dockOpen);
                ((RectTransform)_dockPanel.transform).anchoredPosition = new Vector2(-16f, onMain ? panelY : 70f);
            }
            if (_chatWindow != null)
            {
                // The chat window shows whenever a chat friend id is set, independent of whether
                // the drawer is open.
                _chatWindow.SetActive(authed && !string.IsNullOrEmpty(_chatFriendId));
                ((RectTransform)_chatWindow.transform).anchoredPosition = new Vector2(-344f, onMain ? panelY : 16f);
            }
            if (_bbFriends != null) _bbFriends.text = $"{CountOnline()} ONLINE";
            // When no screen qualifies as authed, the two invite panels are hidden as well, so
            // they don't linger on the login or in-game screens.
            if (!authed)
            {
                if (_pInviteSend != null) _pInviteSend.SetActive(false);
                if (_pInvite != null) _pInvite.SetActive(false);
            }
            if (_dockBarLabel != null) _dockBarLabel.text = $"FRIENDS  ({CountOnline()} online)";
            UpdateFriendsBadge();
            // The friend rows are rebuilt only while the drawer is actually visible.
            if (authed && _dockOpen && _friendsContent != null) BuildFriendsUI();
        }

        // ----- Redeem (promo codes & reward links) ----------------------------

        IEnumerator DoRedeem()
        {
            // _redeemBusy stops a second redeem from starting while one is in flight; it is
            // cleared as soon as the server call returns.
            if (_redeemBusy) yield break;
            // Null input text is treated as empty, and surrounding spaces are dropped before the
            // empty check.
            var code = (_redeemInput.text ?? "").Trim();
            if (code.Length == 0) { _redeemStatus.text = "enter a code"; yield break; }
            EnsureMenuClient();
            _redeemBusy = true;
            _redeemStatus.text = "redeeming…";
            RedeemResp result = null;
            // The callback fills result; if it never runs, result stays null and the attempt is
            // reported as a plain failure.
            yield return _menuClient.Redeem(code, r => result = r);
            _redeemBusy = false;
            if (result == null) { _redeemStatus.text = "redeem failed"; AudioKit.Error(); yield break; }
            if (!string.IsNullOrEmpty(result.error))
            {
                // Known error codes map to fixed messages. Any other code shows the server's
                // message, or "redeem failed" when that message is empty.
                _redeemStatus.text = result.error switch
                {
                    "INVALID" => "that code isn't valid",
                    "EXPIRED" => "this code has expired",
                    "AT_CAP" => "this code has hit its limit",
                    "ALREADY_REDEEMED" => "you already redeemed this code",
                    _ => string.IsNullOrEmpty(result.message) ? "redeem failed" : result.message
                };
                AudioKit.Error();
                yield break;
            }
            // A "set" result names the unlocked set; otherwise the pog count comes from
            // grantedPogIds, and counts as 1 when that array is null.
            _redeemStatus.text = result.kind == "set"
                ? "unlocked set: " + result.setName + "!"
                : $"got {(result.grantedPogIds != null ? result.grantedPogIds.Length : 1)} pog(s)!";
            AudioKit.Success();
            // Refresh the collection so the new pogs show up.
            yield return LoadCatalog();
            yield return _menuClient.FetchCollection(ApplyCollection, _ => { });
            BuildCollectionUI();
        }

        // ----- build ---------------------------------------------------------

        // A small square button pinned to a screen corner.
        Button CornerButton(Transform parent, string label, Vector2 corner, Vector2 pos, Vector2 size, Action onClick)
        {
            // The button's height, cast to int, is passed to UIKit.Button together with the label
            // and click action.
            var b = UIKit.Button(parent, label, onClick, (int)size.y);
            var rt = (RectTransform)b.transform;
            // Anchors and pivot all share the corner point, so pos is measured from that corner.
            // For example, corner (1,1) with pos (-20,-20) puts the button's top-right corner 20
            // units in from the screen's top-right.
            rt.anchorMin = rt.anchorMax = rt.pivot = corner;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return b;
        }

        // A top tab button (pill), positioned below the title, centered at xOffset.
        Button TabButton(Transform parent, string label, float xOffset, Action onClick)
        {
            var b = UIKit.Tab(parent, label, onClick, 156f, 48f);
            var rt = (RectTransform)b.transform;
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            // With pivot and anchors at the top centre, xOffset moves the 156x48 tab sideways from
            // the centre, and every tab sits 70 units below the top.
            rt.anchoredPosition = new Vector2(xOffset, -70f);
            rt.sizeDelta = new Vector2(156f, 48f);
            return b;
        }

        void StyleTab(Button b, bool active) => UIKit.SetTabSelected(b, active);

        /// <summary>
        /// Switching collection tabs also clears the chosen set and resets the filter to 0. Tab 0
        /// highlights the pogs tab and tab 1 highlights the slam tab, then the view is rebuilt.
        /// </summary>
        void SetCollTab(int tab)
        {
            _collTab = tab;
            _collSetId = null;
            _collFilter = 0;
            StyleTab(_collTabPogs, tab == 0);
            StyleTab(_collTabSlam, tab == 1);
            BuildCollectionUI();
        }

        // A screen-title label under the tab row.
        Text BannerLabel(Transform parent, string text, int size, Color color, float topInset, float height)
        {
            var l = UIKit.Label(parent, text, size, color, TextAnchor.UpperCenter);
            var r = l.rectTransform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            // The label spans topInset to topInset + height below the top, inset 40 on each side.
            // For example, topInset 130 and height 40 give a strip from 130 to 170 units down.
            r.offsetMin = new Vector2(40f, -(topInset + height));
            r.offsetMax = new Vector2(-40f, -topInset);
            return l;
        }

        // A deck column (YOUR DECK / POG COLLECTION) with a header, sitting between
        // topInset and bottomInset.
        RectTransform DeckColumn(Transform parent, float xMin, float xMax, string header, float topInset, float bottomInset)
        {
            var col = new GameObject("DeckCol", typeof(RectTransform));
            var crt = (RectTransform)col.transform;
            crt.SetParent(parent, false);
            crt.anchorMin = new Vector2(xMin, 0f);
            crt.anchorMax = new Vector2(xMax, 1f);
            // The column covers the horizontal fraction xMin..xMax of the parent and is inset 24
            // units on each side, sitting between the given bottom and top insets.
            crt.offsetMin = new Vector2(24f, bottomInset);
            crt.offsetMax = new Vector2(-24f, -topInset);

            var hdr = UIKit.Label(col.transform, header, 20, new Color(0.72f, 0.78f, 0.85f), TextAnchor.UpperCenter);
            var hr = hdr.rectTransform;
            hr.anchorMin = new Vector2(0f, 1f);
            hr.anchorMax = new Vector2(1f, 1f);
            hr.pivot = new Vector2(0.5f, 1f);
            hr.offsetMin = new Vector2(0f, -30f);
            hr.offsetMax = Vector2.zero;

            var gridHost = new GameObject("GridHost", typeof(RectTransform));
            var ghr = (RectTransform)gridHost.transform;
            ghr.SetParent(col.transform, false);
            ghr.anchorMin = Vector2.zero;
            ghr.anchorMax = Vector2.one;
            ghr.offsetMin = Vector2.zero;
            // The grid starts 36 units below the column's top, which leaves room for the 30-unit
            // header plus a 6-unit gap.
            ghr.offsetMax = new Vector2(0f, -36f);

            // The scroll grid uses 118x150 cells with 10-unit spacing in both directions.
            return UIKit.ScrollGrid(ghr, new Vector2(118f, 150f), new Vector2(10f, 10f), 12);
        }

        /// <summary>
        /// Uses the same column layout as DeckColumn, but adds a name search box and returns a
        /// vertical list instead of a grid.
        /// </summary>
        RectTransform DeckCollectionColumn(Transform parent, float xMin, float xMax, string header, float topInset, float bottomInset)
        {
            var col = new GameObject("DeckCol", typeof(RectTransform));
            var crt = (RectTransform)col.transform;
            crt.SetParent(parent, false);
            crt.anchorMin = new Vector2(xMin, 0f);
            crt.anchorMax = new Vector2(xMax, 1f);
            crt.offsetMin = new Vector2(24f, bottomInset);
            crt.offsetMax = new Vector2(-24f, -topInset);

            var hdr = UIKit.Label(col.transform, header, 20, new Color(0.72f, 0.78f, 0.85f), TextAnchor.UpperCenter);
            var hr = hdr.rectTransform;
            hr.anchorMin = new Vector2(0f, 1f);
            hr.anchorMax = new Vector2(1f, 1f);
            hr.pivot = new Vector2(0.5f, 1f);
            hr.offsetMin = new Vector2(0f, -26f);
            hr.offsetMax = Vector2.zero;

            _deckSearch = UIKit.Input(col.transform, "", 38, "search pogs by name…");
            var sr = (RectTransform)_deckSearch.transform;
            sr.anchorMin = new Vector2(0f, 1f);
            sr.anchorMax = new Vector2(1f, 1f);
            sr.pivot = new Vector2(0.5f, 1f);
            sr.offsetMin = new Vector2(0f, -72f);
            sr.offsetMax = new Vector2(0f, -32f);
            // Every edit stores the trimmed text (null becomes empty) and rebuilds the collection
            // list immediately.
            _deckSearch.onValueChanged.AddListener(s => { _deckSearchText = (s ?? "").Trim(); BuildDeckCollection(); });

            var listHost = new GameObject("ListHost", typeof(RectTransform));
            var lhr = (RectTransform)listHost.transform;
            lhr.SetParent(col.transform, false);
            lhr.anchorMin = Vector2.zero;
            lhr.anchorMax = Vector2.one;
            lhr.offsetMin = Vector2.zero;
            // The list begins 78 units down, below the 26-unit header and the search box that
            // spans 32 to 72.
            lhr.offsetMax = new Vector2(0f, -78f);
            return UIKit.ScrollColumn(lhr, 8f, 6);
        }

        // A scroll area pinned between vertical insets, ready for a grid.
        RectTransform Body(Transform parent, float topInset, float bottomInset)
        {
            var g = new GameObject("Body", typeof(RectTransform));
            var rt = (RectTransform)g.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(40f, bottomInset);
            rt.offsetMax = new Vector2(-40f, -topInset);
            return rt;
        }

        // ----- auth / username (Supabase auth + game API) ----

        void SetAuthBusy(bool b)
        {
            // Shows or hides the auth spinner; nothing happens if the spinner was never created.
            if (_authSpinner != null) _authSpinner.SetActive(b);
        }


        void OnSessionExpired()
        {
            // Nothing to do when already signed out and on the login screen;
            // otherwise clear the session, close the social channel and go to login.
            if (!AuthSession.LoggedIn && _screen == Screen.Login) return;
            // Clears the session, identity, social channel and friends data before leaving any
            // match and switching to login. The status message is set last so it appears on the
            // login screen.
            AuthSession.Clear();
            _myHandle = "";
            _myId = "";
            if (_menuClient != null) _menuClient.CloseSocialChannel();
            _friendsData = null;
            UpdateFriendsBadge();
            LeaveMatch();
            Show(Screen.Login);
            if (_authStatus != null) _authStatus.text = "your session expired — please sign in again";
        }

        IEnumerator DoAuth(bool register)
        {
            // Both fields must be non-empty. The email is trimmed, but the password is sent
            // exactly as typed.
            var email = _emailField.text.Trim();
            var pass = _passwordField.text;
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pass)) { _authStatus.text = "enter email + password"; yield break; }
            _authStatus.text = register ? "registering…" : "signing in…";
            SetAuthBusy(true);
            // Registering and signing in use different endpoints, but both hand a successful
            // answer to OnAuthOk.
            var url = register ? "/auth/v1/signup" : "/auth/v1/token?grant_type=password";
            var body = JsonUtility.ToJson(new SupaCred { email = email, password = pass });
            yield return SupaPost(url, body, OnAuthOk, err => { _authStatus.text = err; SetAuthBusy(false); });
        }

        IEnumerator DoRefresh()
        {
            SetAuthBusy(true);
            // Exchanges the stored refresh token for a new session. If that fails, the session is
            // cleared and the status is blanked, so the player simply sees the normal login form.
            var body = JsonUtility.ToJson(new SupaRefresh { refresh_token = AuthSession.RefreshToken });
            yield return SupaPost("/auth/v1/token?grant_type=refresh_token", body,
                OnAuthOk, _ => { AuthSession.Clear(); _authStatus.text = ""; SetAuthBusy(false); });
        }

        // Sends Supabase a password-reset email for whatever's typed in the email field.
        IEnumerator DoForgotPassword()
        {
            var email = _emailField != null ? _emailField.text.Trim() : "";
            // Requires a non-empty email that contains "@" before anything is sent.
            if (string.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                if (_authStatus != null) _authStatus.text = "type your account email above first, then tap Forgot password";
                yield break;
            }
            SetAuthBusy(true);
            if (_authStatus != null) _authStatus.text = "sending reset email…";
            var body = JsonUtility.ToJson(new SupaRecover { email = email });
            yield return SupaPost("/auth/v1/recover", body,
                _ => { _authStatus.text = "reset email sent — check your inbox (and spam), then log in with your new password"; SetAuthBusy(false); },
                err => { _authStatus.text = err; SetAuthBusy(false); });
        }

        // POSTs a JSON body to the sign-in service on the server the player set. ok gets the
        // parsed answer (a sign-up awaiting email confirmation has no token); fail gets the
        // service's error text, or the transport error when it couldn't be reached.
        IEnumerator SupaPost(string path, string body, Action<SupaAuthResp> ok, Action<string> fail)
        {
            // The request URL is the player-configured server plus the given path, and the using
            // block disposes the request when the coroutine finishes.
            using (var req = new UnityWebRequest(GameSettings.ServerUrl + path, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body ?? ""));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                yield return req.SendWebRequest();
                SupaAuthResp r = null;
                // The body is parsed whatever the result. A parse exception is swallowed and
                // leaves r null.
                try { r = JsonUtility.FromJson<SupaAuthResp>(req.downloadHandler.text); } catch { }
                // On success, ok always receives an object; an unparsable body is replaced with an
                // empty SupaAuthResp.
                if (req.result == UnityWebRequest.Result.Success) { ok?.Invoke(r ?? new SupaAuthResp()); yield break; }
                // Error text is chosen in order: error_description, then msg, then error. If all
                // are empty, the transport error is used, and then the generic unreachable
                // message.
                string err = r == null ? null
                    : !string.IsNullOrEmpty(r.error_description) ? r.error_description
                    : !string.IsNullOrEmpty(r.msg) ? r.msg : r.error;
                if (string.IsNullOrEmpty(err)) err = string.IsNullOrEmpty(req.error) ? "couldn't reach the sign-in server" : req.error;
                fail?.Invoke(err);
            }
        }

        void OnAuthOk(SupaAuthResp r)
        {
            // With no access token, no session is stored. The player is told to confirm by email,
            // and the spinner is cleared.
            if (string.IsNullOrEmpty(r.access_token)) { _authStatus.text = "registered — check your email (including spam) to confirm, then log in"; SetAuthBusy(false); return; }
            AuthSession.Set(r.access_token,
                r.refresh_token,
                r.user != null ? r.user.email : _emailField.text.Trim());
            _authStatus.text = "";
            EnsureMenuClient();
            // Account loading continues in AfterLogin as a separate coroutine.
            StartCoroutine(AfterLogin());
        }

        IEnumerator AfterLogin()
        {
            EnsureMenuClient();
            SetAuthBusy(true);
            var needs = false;
            var meOk = false;
            // Errors from FetchMe are ignored. meOk becomes true only in the success callback,
            // which also records the handle, account id, username requirement and invisible flag.
            yield return _menuClient.FetchMe(me => { meOk = true; _myHandle = me.handle ?? ""; _myId = me.accountId ?? ""; needs = me.needsUsername; _invisible = me.invisible; }, _ => { });
            if (!meOk)
            {
                // The server is down or the connection dropped - do not keep the player
                // logged in with stale fake data; send them back to login to retry.
                SetAuthBusy(false);
                Show(Screen.Login);
                if (_authStatus != null) _authStatus.text = "couldn't reach the server — check your connection and try again";
                yield break;
            }
            StartCoroutine(LoadCatalog());   // fire-and-forget
            // RefreshCoins also runs alongside the rest without being waited on, and WireSocial is
            // called once the account is known.
            StartCoroutine(RefreshCoins());
            WireSocial();
            // An account without a username goes to the username screen. Otherwise the main screen
            // shows the player's name and may open the first-run how-to panel.
            if (needs)
            {
                Show(Screen.Username);
                if (_usernameStatus != null) _usernameStatus.text = "pick a name to start playing";
            }
            else { UpdateMainWho(); Show(Screen.Main); MaybeFirstRunHowTo(); }
        }

        void UpdateMainWho()
        {
            // Shows the handle if one is set, otherwise the session email, or an empty string.
            if (_mainWho != null) _mainWho.text = !string.IsNullOrEmpty(_myHandle) ? _myHandle : (AuthSession.Email ?? "");
        }

        void MaybeFirstRunHowTo()
        {
            // The PlayerPrefs flag makes the how-to panel appear once per device. If the panel
            // doesn't exist yet, the method returns without setting the flag, so a later call can
            // still show it.
            if (PlayerPrefs.GetInt("tornerex_seen_howto", 0) != 0 || _pHowTo == null) return;
            PlayerPrefs.SetInt("tornerex_seen_howto", 1);
            PlayerPrefs.Save();
            _pHowTo.SetActive(true);
        }
    }
}
