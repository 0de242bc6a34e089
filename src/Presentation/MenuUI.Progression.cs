/*
 * Builds and refreshes the menu's daily-quest list, level path and news feed. Each area follows
 * the same pattern: a coroutine fetches data through _menuClient into shared fields (_quests,
 * _level/_xp/_xpToNext/_tiers, _newsItems), then a Build method destroys the old children of a
 * content transform and recreates them from those fields. Claiming quests goes to the server one
 * quest at a time, then reloads quests and coins before the status text is overwritten. The news
 * badge compares each post's createdAt string against a PlayerPrefs marker, which LoadNewsThen
 * advances after a successful fetch. Level changes also re-evaluate the trade nav gate through
 * UpdateLevelWidget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TorneRex.Sim;

namespace TorneRex.Presentation
{
    /// <summary>Quests, level path and news for the bottom navigation.</summary>
    public sealed partial class MenuUI : MonoBehaviour
    {
        // ── Daily quests ───────────────────────

        private void BuildQuestsUI()
        {
            // Without a content container nothing is built; otherwise every existing row is
            // destroyed, iterating back to front, so the list is always rebuilt from _quests.
            if (_questsContent == null) return;
            for (int i = _questsContent.childCount - 1; i >= 0; i--) Destroy(_questsContent.GetChild(i).gameObject);

            // Claimable means completed but not yet claimed; a claimed quest still counts as done.
            int done = 0, claimable = 0;
            foreach (var q in _quests)
            {
                if (q.completed) done++;
                if (q.completed && !q.claimed) claimable++;
            }

            // Time remaining until the next UTC midnight. For example, at 21:35 UTC this gives
            // "resets in 2h 25m", and at 23:20 UTC it gives "resets in 40m".
            TimeSpan left = DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow;
            string reset = left.TotalHours >= 1
                ? $"resets in {(int)left.TotalHours}h {left.Minutes}m"
                : $"resets in {left.Minutes}m";
            // An empty quest array shows its own message instead of "0/0 completed".
            _questsStatus.text = _quests.Length == 0 ? "no quests today" : $"{done}/{_quests.Length} completed · {reset}";

            // The claim-all button appears only when at least two quests are claimable; a single
            // claimable quest uses its row's own CLAIM button.
            if (claimable > 1)
            {
                var allLabel = UIKit.Button(_questsContent, $"CLAIM ALL ({claimable})", () => StartCoroutine(DoClaimAllQuests()), 52)
                                    .GetComponentInChildren<Text>();
                if (allLabel != null) allLabel.color = UISkin.Primary;
            }
            foreach (var q in _quests) MakeQuestRow(q);
        }

        /// <summary>
        /// Claims each eligible quest in sequence, waiting for each server response before sending
        /// the next. It remembers the latest level-up and the latest failure message for the final
        /// status.
        /// </summary>
        private IEnumerator DoClaimAllQuests()
        {
            _questsStatus.text = "claiming…";
            bool leveled = false;
            int level = 0;
            string failed = null;
            foreach (var q in _quests)
            {
                if (!q.completed || q.claimed || string.IsNullOrEmpty(q.id)) continue;
                QuestClaimResp resp = null;
                // resp stays null unless the callback assigns it, and a null response is treated
                // as a failure below.
                yield return _menuClient.ClaimQuest(q.id, r => resp = r);
                // Any level-up in the batch sets the flag, and level holds the value from the last
                // response that reported one.
                if (resp != null && resp.leveledUp) { leveled = true; level = resp.level; }
                // A later failure overwrites an earlier message, so only the last failure's text
                // is shown.
                if (resp == null || !resp.claimed) failed = resp?.message ?? "claim failed";
            }
            // One sound plays for the whole batch: error if any claim failed, success otherwise.
            if (failed != null) AudioKit.Error(); else AudioKit.Success();
            // The status text is set after the reloads, and the failure message is written last,
            // so it replaces a level-up message when both apply.
            yield return LoadQuestsThen();
            yield return RefreshCoins();
            if (leveled) _questsStatus.text = $"Level up! You're now level {level}.";
            if (failed != null) _questsStatus.text = failed;
        }

        /// <summary>
        /// Builds one 118 px row using fixed offsets from the top: title from 12 to 44 px,
        /// description from 44 to 64 px, reward from 64 to 84 px. The progress bar sits 18 to 32 px
        /// above the bottom, and the right 160 px are kept free for the button or state label.
        /// </summary>
        private void MakeQuestRow(QuestData q)
        {
            var row = new GameObject("Quest_" + q.defId, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)row.transform;
            rt.SetParent(_questsContent, false);
            row.AddComponent<LayoutElement>().preferredHeight = 118f;
            var rowImg = row.GetComponent<Image>();
            rowImg.sprite = UISkin.RoundedFrame(22, 3); rowImg.type = Image.Type.Sliced;
            bool claimable = q.completed && !q.claimed;
            rowImg.color = claimable ? new Color(0.16f, 0.15f, 0.08f, 0.98f) : UISkin.Panel;

            // The text caps progress at the target, so progress 7 of target 5 reads "(5/5)".
            long shown = Math.Min(q.progress, q.target);
            var title = UIKit.Label(row.transform, $"{q.title}   ({shown}/{q.target})", 23, Color.white, TextAnchor.UpperLeft);
            title.font = UIKit.FontBold;
            var titleRt = title.rectTransform;
            titleRt.anchorMin = new Vector2(0f, 1f); titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0f, 1f);
            titleRt.offsetMin = new Vector2(20f, -44f); titleRt.offsetMax = new Vector2(-160f, -12f);

            // A missing description leaves its band empty rather than shifting the reward line up.
            if (!string.IsNullOrEmpty(q.description))
            {
                var descRt = UIKit.Label(row.transform, q.description, 15, new Color(0.75f, 0.79f, 0.86f), TextAnchor.UpperLeft).rectTransform;
                descRt.anchorMin = new Vector2(0f, 1f); descRt.anchorMax = new Vector2(1f, 1f);
                descRt.pivot = new Vector2(0f, 1f);
                descRt.offsetMin = new Vector2(20f, -64f); descRt.offsetMax = new Vector2(-160f, -44f);
            }

            // The coin part is omitted unless coinReward is positive.
            string reward = q.coinReward > 0
                ? $"Reward: +{q.xpReward} XP · +{q.coinReward} coins"
                : $"Reward: +{q.xpReward} XP";
            var rewardRt = UIKit.Label(row.transform, reward, 16, UISkin.TextDim, TextAnchor.UpperLeft).rectTransform;
            rewardRt.anchorMin = new Vector2(0f, 1f); rewardRt.anchorMax = new Vector2(1f, 1f);
            rewardRt.pivot = new Vector2(0f, 1f);
            rewardRt.offsetMin = new Vector2(20f, -84f); rewardRt.offsetMax = new Vector2(-160f, -64f);

            // Progress bar along the bottom of the row.
            float frac = q.target > 0 ? Mathf.Clamp01(q.progress / (float)q.target) : (q.completed ? 1f : 0f);
            // The fill fraction computed above clamps progress/target to 0..1, so 3 of 4 gives
            // 0.75. With a zero target it falls back to full when completed and empty otherwise.
            var track = new GameObject("Track", typeof(RectTransform), typeof(Image));
            var trackRt = (RectTransform)track.transform;
            trackRt.SetParent(rt, false);
            trackRt.anchorMin = new Vector2(0f, 0f); trackRt.anchorMax = new Vector2(1f, 0f);
            trackRt.pivot = new Vector2(0f, 0f);
            trackRt.offsetMin = new Vector2(20f, 18f); trackRt.offsetMax = new Vector2(-160f, 32f);
            var trackImg = track.GetComponent<Image>();
            trackImg.sprite = UISkin.RoundedFrame(6, 1); trackImg.type = Image.Type.Sliced;
            trackImg.color = new Color(1f, 1f, 1f, 0.12f);

            // Fill width comes only from anchorMax.x = frac with zero offsets, so it covers that
            // fraction of the track at any track size.
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            var fillRt = (RectTransform)fill.transform;
            fillRt.SetParent(trackRt, false);
            fillRt.anchorMin = new Vector2(0f, 0f); fillRt.anchorMax = new Vector2(frac, 1f);
            fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
            var fillImg = fill.GetComponent<Image>();
            fillImg.sprite = UISkin.RoundedFrame(6, 1); fillImg.type = Image.Type.Sliced;
            // Completed quests get a green fill, whether claimed or not.
            fillImg.color = q.completed ? new Color(0.3f, 0.85f, 0.4f) : UISkin.Primary;

            // Claimable rows get a CLAIM button and return early, so they never also get a state
            // label.
            if (claimable)
            {
                // Each button's lambda captures its own row's quest.
                var btnRt = (RectTransform)UIKit.Button(row.transform, "CLAIM", () => ClaimQuestNow(q), 52).transform;
                btnRt.anchorMin = btnRt.anchorMax = new Vector2(1f, 0.5f);
                btnRt.pivot = new Vector2(1f, 0.5f);
                btnRt.anchoredPosition = new Vector2(-16f, 0f);
                btnRt.sizeDelta = new Vector2(122f, 60f);
                return;
            }

            // Non-claimable rows show CLAIMED when claimed, otherwise IN PROGRESS. This includes
            // completed-and-claimed quests.
            var stateRt = UIKit.Label(row.transform, q.claimed ? "CLAIMED" : "IN PROGRESS", 16,
                                      q.claimed ? new Color(0.4f, 0.85f, 0.5f) : UISkin.TextDim, TextAnchor.MiddleRight).rectTransform;
            stateRt.anchorMin = stateRt.anchorMax = new Vector2(1f, 0.5f);
            stateRt.pivot = new Vector2(1f, 0.5f);
            stateRt.anchoredPosition = new Vector2(-18f, 0f);
            stateRt.sizeDelta = new Vector2(140f, 40f);
        }

        private void ClaimQuestNow(QuestData q)
        {
            // Quests without a server id cannot be claimed, so the tap is ignored.
            if (q == null || string.IsNullOrEmpty(q.id)) return;
            EnsureMenuClient();
            StartCoroutine(DoClaimQuest(q));
        }

        /// <summary>
        /// Claims a single quest. On success it reloads quests and coins first, then writes the
        /// level-up message last so it is the final status text set here.
        /// </summary>
        private IEnumerator DoClaimQuest(QuestData q)
        {
            _questsStatus.text = "claiming…";
            QuestClaimResp resp = null;
            yield return _menuClient.ClaimQuest(q.id, r => resp = r);
            if (resp != null && resp.claimed)
            {
                AudioKit.Success();
                yield return LoadQuestsThen();
                yield return RefreshCoins();
                if (resp.leveledUp) _questsStatus.text = $"Level up! You're now level {resp.level}.";
            }
            else
            {
                if (_questsStatus != null) _questsStatus.text = resp?.message ?? "claim failed";
                AudioKit.Error();
            }
        }

        /// <summary>
        /// Summarises quests on the bottom-nav pod. Unlike BuildQuestsUI, it tolerates a null
        /// _quests.
        /// </summary>
        private void RefreshQuestsPod()
        {
            if (_bbQuests == null) return;
            int total = _quests?.Length ?? 0;
            int done = 0, claimable = 0;
            if (_quests != null)
            {
                foreach (var q in _quests)
                {
                    if (q.completed) done++;
                    if (q.completed && !q.claimed) claimable++;
                }
            }
            // Priority is claimable, then progress, then prompt. With three quests and two done,
            // one unclaimed gives "1 TO CLAIM!"; once both are claimed it shows "2/3 DONE".
            _bbQuests.text = claimable > 0 ? $"{claimable} TO CLAIM!"
                           : total > 0 ? $"{done}/{total} DONE"
                           : "TAP TO VIEW";
            // The pod fill uses done/total, for example 2/3 sets anchorMax.x to about 0.67; with
            // no quests it is empty.
            if (_bbQuestFill != null)
                _bbQuestFill.anchorMax = new Vector2(total > 0 ? Mathf.Clamp01(done / (float)total) : 0f, 1f);
        }

        private IEnumerator RefreshQuestsBrief()
        {
            // Background refresh for the pod only. Errors are ignored, and _quests is kept when
            // the response or its list is null.
            if (!AuthSession.LoggedIn) yield break;
            EnsureMenuClient();
            yield return _menuClient.FetchQuests(q => { if (q?.quests != null) _quests = q.quests; }, _ => { });
            RefreshQuestsPod();
        }

        // ── Level / progression path ─────────────────────

        private void UpdateLevelWidget()
        {
            // Refreshes the bottom-nav level label and XP bar from _level, _xp and _xpToNext.
            if (_levelLabel != null) _levelLabel.text = $"LV {_level}";
            // XP fill is xp/xpToNext clamped to 0..1, so 30 of 120 gives 0.25; a zero xpToNext
            // shows an empty bar.
            if (_xpFill != null)
                _xpFill.rectTransform.anchorMax = new Vector2(_xpToNext > 0 ? Mathf.Clamp01(_xp / (float)_xpToNext) : 0f, 1f);
            // The trade gate depends on _level, so it is re-checked every time the level widget
            // updates.
            RefreshTradeGate();
        }

        private void RefreshTradeGate()
        {
            if (_tradeNav == null) return;
            // Unlocks trading once the level reaches TradeMinLevel, inclusive.
            bool unlocked = _level >= TradeMinLevel;
            _tradeNav.interactable = unlocked;
            var fx = _tradeNav.GetComponent<NavButtonFx>();
            if (fx != null) fx.enabled = unlocked; // no shine/pop/target ring on a locked pod
            var img = _tradeNav.GetComponent<Image>();
            // Locked pods are tinted grey, and the subtitle below switches to the level
            // requirement in a warm colour.
            if (img != null) img.color = unlocked ? Color.white : new Color(0.55f, 0.55f, 0.6f);
            if (_tradeNavSub != null)
            {
                _tradeNavSub.text  = unlocked ? "Marketplace & swaps" : $"Level {TradeMinLevel} required";
                _tradeNavSub.color = unlocked ? new Color(0.9f, 0.92f, 0.96f) : new Color(0.97f, 0.62f, 0.52f);
            }
        }

        /// <summary>
        /// dir is added to the normalized scroll position, so 0.25 moves a quarter of the
        /// scrollable range. The result is clamped to 0..1 so the path stops at either end.
        /// </summary>
        private void ScrollProgPath(float dir)
        {
            if (_progScroll == null) return;
            AudioKit.Click();
            _progScroll.horizontalNormalizedPosition = Mathf.Clamp01(_progScroll.horizontalNormalizedPosition + dir);
        }

        private IEnumerator RefreshProgressBrief()
        {
            // Quiet refresh for the level widget; it only passes a success callback, so on failure
            // the old level values stay.
            if (!AuthSession.LoggedIn) yield break;
            EnsureMenuClient();
            yield return _menuClient.FetchProgression(p =>
            {
                _level = p.level; _xp = p.xp; _xpToNext = p.xpToNext;
                // A null tier list becomes an empty array so BuildProgressionUI can read
                // _tiers.Length safely.
                _tiers = p.tiers ?? Array.Empty<TierData>();
            });
            UpdateLevelWidget();
        }

        // ---------------- News (online joke posts; unread = since last visit) ----------------

        private IEnumerator RefreshNewsBrief()
        {
            // Quiet refresh that only updates the news badge, not the news screen.
            if (!AuthSession.LoggedIn) yield break;
            EnsureMenuClient();
            // Null items become an empty array because UpdateNewsBadge and BuildNewsUI iterate
            // _newsItems directly.
            yield return _menuClient.FetchNews(r => _newsItems = r.items ?? Array.Empty<NewsItem>(), _ => { });
            UpdateNewsBadge();
        }

        // Posts newer than the last news visit (createdAt ISO strings compare
        // lexicographically) drive the persistent bottom-nav notification badge.
        private void UpdateNewsBadge()
        {
            // With no stored marker, every post with a non-empty createdAt counts as unread; posts
            // without createdAt never do.
            string seen = PlayerPrefs.GetString(NewsSeenKey, "");
            int unread = 0;
            foreach (var n in _newsItems) if (string.CompareOrdinal(n.createdAt ?? "", seen) > 0) unread++;
            if (_newsBadgeGo != null) _newsBadgeGo.SetActive(unread > 0);
            // The badge text caps at "9", so twelve unread posts still read "9".
            if (_newsBadgeText != null) _newsBadgeText.text = unread > 9 ? "9" : unread.ToString();
            if (_newsSub != null)
            {
                _newsSub.text = unread > 0 ? "NEW POSTS!" : "TAP TO VIEW";
                _newsSub.color = unread > 0 ? new Color(1f, 0.32f, 0.46f) : new Color(0.72f, 0.76f, 0.84f, 1f);
            }
        }

        // Draw the posts already held right away (loader only when there are
        // none yet), then refresh them from the network.
        private void OpenNews()
        {
            // OpenNews is also passed as the loader's retry callback below, so a retry restarts
            // this whole sequence.
            if (_newsStatus != null) _newsStatus.text = "loading…";
            BuildNewsUI();
            // The loader appears only when there is nothing cached to show; cached posts are drawn
            // immediately by BuildNewsUI above.
            if (_newsItems.Length == 0) ShowLoading(_pNews.transform, OpenNews);
            StartCoroutine(LoadNewsThen());
        }

        private IEnumerator LoadNewsThen()
        {
            EnsureMenuClient();
            // ok records whether the success callback ran. On failure the status shows a
            // connection message and the previously drawn posts stay.
            bool ok = false;
            yield return _menuClient.FetchNews(r =>
            {
                ok = true;
                _newsItems = r.items ?? Array.Empty<NewsItem>();
            }, _ =>
            {
                if (_newsStatus != null) _newsStatus.text = "couldn't load news — check your connection";
            });
            // The loader is hidden for both outcomes before the failure exit.
            HideLoading();
            if (!ok) yield break;
            // Cards are rebuilt before the seen marker advances, so this visit still shows the dot
            // on posts that were new.
            BuildNewsUI();
            // Viewing the news clears the notification badge.
            string newestSeen = "";
            // Finds the greatest createdAt by ordinal comparison, which is the newest post given
            // ISO timestamps.
            if (_newsItems != null) foreach (var n in _newsItems)
                    if (string.CompareOrdinal(n.createdAt ?? "", newestSeen) > 0) newestSeen = n.createdAt;
            // The marker is saved only when some post has a timestamp, so an empty feed keeps the
            // previous marker.
            if (!string.IsNullOrEmpty(newestSeen)) { PlayerPrefs.SetString(NewsSeenKey, newestSeen); PlayerPrefs.Save(); }
            // Every post is now at or before the stored marker, so the badge recount clears the
            // badge.
            UpdateNewsBadge();
        }

        private void BuildNewsUI()
        {
            if (_newsContent == null) return;
            // All old cards are destroyed before rebuilding from _newsItems.
            for (int i = _newsContent.childCount - 1; i >= 0; i--) Destroy(_newsContent.GetChild(i).gameObject);
            if (_newsItems.Length == 0)
            {
                if (_newsStatus != null) _newsStatus.text = "No news yet — check back soon.";
                return;
            }
            if (_newsStatus != null) _newsStatus.text = "";
            string seen = PlayerPrefs.GetString(NewsSeenKey, "");
            foreach (var n in _newsItems)
            {
                // A post is marked fresh when its createdAt sorts after the saved marker; such
                // posts get a coloured dot before the title.
                bool fresh = string.CompareOrdinal(n.createdAt ?? "", seen) > 0;
                var card = new GameObject("NewsCard", typeof(RectTransform), typeof(Image),
                                          typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
                card.transform.SetParent(_newsContent, false);
                var cardImg = card.GetComponent<Image>();
                cardImg.sprite = UISkin.RoundedFrame(22, 3);
                cardImg.type = Image.Type.Sliced;
                cardImg.color = UISkin.Panel;
                var clg = card.GetComponent<VerticalLayoutGroup>();
                clg.padding = new RectOffset(22, 22, 14, 16); clg.spacing = 5f;
                clg.childControlWidth = clg.childControlHeight = true;
                clg.childForceExpandWidth = true; clg.childForceExpandHeight = false;
                // The vertical layout plus preferred-size fitter lets each card grow to fit its
                // wrapped body text.
                card.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                // Shows the first ten characters, the date part of an ISO timestamp; shorter or
                // missing values show no date.
                string date = (n.createdAt ?? "").Length >= 10 ? n.createdAt.Substring(0, 10) : "";
                var title = UIKit.Label(card.transform, (fresh ? "<color=#f2545e>●</color>  " : "") + n.title, 26, UISkin.Primary, TextAnchor.MiddleLeft);
                title.font = UIKit.FontBold;
                UIKit.Label(card.transform, date, 15, UISkin.TextDim, TextAnchor.MiddleLeft);
                var body = UIKit.Label(card.transform, n.body, 19, new Color(0.88f, 0.9f, 0.94f), TextAnchor.UpperLeft);
                body.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
        }

        // ---------------- Progression hub (level path) ----------------

        private void OpenProgression()
        {
            // Progression needs an account, so logged-out players are sent to the login screen
            // instead.
            if (!AuthSession.LoggedIn) { Show(Screen.Login); return; }
            EnsureMenuClient();
            _progStatus.text = "loading…";
            // OpenProgression is the loader's retry callback, restarting the load from the top.
            ShowLoading(_pProgression.transform, OpenProgression);
            StartCoroutine(LoadProgressionThen());
        }

        private IEnumerator LoadProgressionThen()
        {
            // Waits for LoadCatalog to finish before fetching progression.
            yield return LoadCatalog();
            yield return _menuClient.FetchProgression(p =>
            {
                _level = p.level; _xp = p.xp; _xpToNext = p.xpToNext;
                _tiers = p.tiers ?? Array.Empty<TierData>();
            });
            // Runs even if the fetch never called back; the UI then rebuilds from the previous
            // level fields.
            HideLoading();
            UpdateLevelWidget();                 // keep the bottom-nav widget in step
            BuildProgressionUI();
        }

        private void BuildProgressionUI()
        {
            if (_progContent == null) return;
            for (int i = _progContent.childCount - 1; i >= 0; i--) Destroy(_progContent.GetChild(i).gameObject);

            _progHeader.text = $"LEVEL {_level}";
            // Percent is rounded and clamped, for example 45 of 60 XP gives 75%; a zero xpToNext
            // shows 0%.
            int pct = _xpToNext > 0
                ? Mathf.Clamp(Mathf.RoundToInt(100f * _xp / _xpToNext), 0, 100) : 0;
            _progStatus.text = $"{_xp}/{_xpToNext} XP to level {_level + 1} ({pct}%) · earn XP from matches & daily quests";

            int count = _tiers.Length;
            // Tier i sits at x = 150 + 250·i. Five tiers give a width of 150 + 1000 + 150 = 1300,
            // and the content is never narrower than 200.
            const float startX = 150f, spacing = 250f, endPad = 150f;
            float width = startX + (count > 0 ? (count - 1) * spacing : 0f) + endPad;
            _progContent.sizeDelta = new Vector2(Mathf.Max(width, 200f), 0f);

            // unlockedX ends at the x of the last unlocked tier in order. With none unlocked it
            // stays 0, so every dash, starting at x = 10, stays dim.
            float unlockedX = 0f;
            for (int i = 0; i < count; i++) if (_tiers[i].unlocked) unlockedX = startX + i * spacing;

            BuildPathDashes(width, unlockedX);
            for (int i = 0; i < count; i++)
            {
                float x = startX + i * spacing;
                // Even-indexed tiers pass true for MakeTierNode's third argument, alternating
                // between consecutive tiers.
                MakeTierNode(_tiers[i], x, i % 2 == 0);
                // The marker is created after the node, so as a later sibling it draws on top.
                MakeLevelMarker(_tiers[i], x);
            }
        }

        // Dotted path line through the level-node centers. It stops at the
        // current unlocked level; future dashes stay subdued.
        private void BuildPathDashes(float width, float unlockedX)
        {
            // Dashes are spaced 36 px apart starting at x = 10. A width of 1300 gives ceil(36.1) =
            // 37 dashes, the last at x = 1306.
            int count = Mathf.Max(1, Mathf.CeilToInt(width / 36f));
            for (int i = 0; i < count; i++)
            {
                float dashX = 10f + i * 36f;
                var go = new GameObject("Dash", typeof(RectTransform), typeof(Image));
                var rt = (RectTransform)go.transform;
                rt.SetParent(_progContent, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(dashX, 0f);
                rt.sizeDelta = new Vector2(20f, 8f);
                var img = go.GetComponent<Image>();
                img.sprite = UISkin.RoundedFrame(4, 1); img.type = Image.Type.Sliced;
                // A dash is highlighted when its centre is at or before the last unlocked tier.
                // With unlockedX = 400, dashes up to x = 370 light and the one at 406 does not.
                img.color = dashX <= unlockedX ? UISkin.Primary : new Color(1f, 1f, 1f, 0.16f);
                // Dashes ignore raycasts so they do not catch taps or drags meant for the scroll
                // view.
                img.raycastTarget = false;
            }
        }

        // Big numbered level bubble sitting ON the path.
        private void MakeLevelMarker(TierData t, float x)
        {
            // The marker is centred on the path line at the same x as its tier node.
            var marker = new GameObject("Lvl" + t.level, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)marker.transform;
            rt.SetParent(_progContent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(50f, 50f);
            var img = marker.GetComponent<Image>();
            img.sprite = UISkin.RoundedFrame(25, 3); img.type = Image.Type.Sliced;
            img.color = t.unlocked ? UISkin.Primary : new Color(0.20f, 0.19f, 0.26f, 1f);
            img.raycastTarget = false;
            // Unlocked markers show the level number in ink on the primary fill; locked ones use
            // dim text on a dark fill.
            var num = UIKit.Label(marker.transform, t.level.ToString(), 22, t.unlocked ? UISkin.Ink : UISkin.TextDim, TextAnchor.MiddleCenter);
            UIKit.Stretch(num.rectTransform);
            num.font = UIKit.FontBold; num.raycastTarget = false;
        }

        // ----------------------- PROGRESSION: LEVEL PATH -------------------------

        private Color TierIconColor(TierData t)
        {
            // Colour is chosen by tier type. Types other than coins and slammer are magenta when
            // value contains "wild" and cyan otherwise, including when value is null.
            if (t.type == "coins") return UISkin.Primary;
            if (t.type == "slammer") return new Color(0.7f, 0.45f, 0.95f);
            return t.value != null && t.value.Contains("wild") ? UISkin.Magenta : UISkin.Cyan;
        }
    }
}
