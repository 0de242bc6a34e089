/*
 * Builds the collection screens (set cards, one set's filtered pog grid, the slammer grid), the
 * coin shop and its pack-opening reveal, and refreshes coins and quests around matches. Clicks
 * write shared state (_collSetId, _collFilter, _collSearchText, _coins, _owned, _ownedSlammers)
 * and then call a builder that redraws from that state. The shop flow is OpenShop → LoadShopThen →
 * BuildShopUI; a pack button runs OnOpenPack, which updates the local owned counts before
 * ShowReveal lays out hidden tiles and AnimateReveal pops them in one by one through PopTile.
 * CloseReveal stops any running reveal and re-reads the coin balance from the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TorneRex.Sim;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        void MakeSetCard(Transform grid, SetData set, int owned, int total)
        {
            // The total > 0 check keeps an empty set from showing as complete: 12/12 is full, but
            // 0/0 is not.
            bool full = total > 0 && owned >= total;
            var card = new GameObject("SetCard", typeof(RectTransform), typeof(Image), typeof(Button));
            card.transform.SetParent(grid, false);
            var cImg = card.GetComponent<Image>();
            cImg.sprite = UISkin.RoundedFrame(22, 3);
            cImg.type = Image.Type.Sliced;
            cImg.color = full ? new Color(0.20f, 0.16f, 0.06f, 0.98f) : new Color(0.12f, 0.12f, 0.17f, 0.98f);

            var name = UIKit.Label(card.transform, set.name, 24, Color.white, TextAnchor.MiddleCenter);
            name.font = UIKit.FontBold;
            name.raycastTarget = false;
            var nrt = name.rectTransform;
            nrt.anchorMin = new Vector2(0.06f, 0.36f); nrt.anchorMax = new Vector2(0.94f, 0.96f);
            nrt.offsetMin = nrt.offsetMax = Vector2.zero;

            var cnt = UIKit.Label(card.transform, $"{owned} / {total}", 19,
                full ? UISkin.Primary : new Color(0.72f, 0.78f, 0.85f), TextAnchor.MiddleCenter);
            cnt.raycastTarget = false;
            var crt = cnt.rectTransform;
            crt.anchorMin = new Vector2(0.06f, 0.08f); crt.anchorMax = new Vector2(0.94f, 0.34f);
            crt.offsetMin = crt.offsetMax = Vector2.zero;

            var b = card.GetComponent<Button>();
            b.targetGraphic = cImg;
            // The click handler captures only this id string, which is what it stores into
            // _collSetId.
            string id = set.id;
            b.onClick.AddListener(() =>
            {
                AudioKit.Click();
                // Choosing a set resets the filter to ALL and clears the search.
                // SetTextWithoutNotify empties the field without firing its change handler, so
                // only the one BuildCollectionUI call below runs.
                _collSetId = id;
                _collFilter = 0;
                _collSearchText = "";
                if (_collSearch != null) _collSearch.SetTextWithoutNotify("");
                BuildCollectionUI();
            });
        }

        // ── DETAIL VIEW: one set's pogs, with filter + pogdex ───────────────────
        void BuildSetDetail()
        {
            // Both a null sets array and an unknown id give null here.
            var set = Array.Find(_catalogData.sets ?? Array.Empty<SetData>(), s => s.id == _collSetId);
            // If the selected set is no longer in the catalog, the selection is cleared and the
            // picker is built instead, so nothing below runs with a null set.
            if (set == null) { _collSetId = null; BuildSetPicker(); return; }
            var setPogs = _catalogData.defs.Where(d => d.setId == _collSetId).ToList();
            // A pog counts as owned only when its entry exists with a count above zero. A missing
            // key and a zero count both mean not owned.
            int have = setPogs.Count(d => _owned.TryGetValue(d.id, out var c) && c > 0);
            _collectionStatus.text = $"{set.name}  —  {have} / {setPogs.Count} owned";
            BuildFilterChips();
            // Search is a case-insensitive substring match on displayName, with null names treated
            // as empty. For the filter, 0 keeps everything. Otherwise the test (filter == 1) ==
            // owned keeps owned pogs for 1 and unowned ones for 2. For example, filter 2 with an
            // owned pog gives false == true, so the pog is dropped.
            var shown = setPogs.Where(d =>
                (string.IsNullOrEmpty(_collSearchText) || (d.displayName ?? "").IndexOf(_collSearchText, StringComparison.OrdinalIgnoreCase) >= 0) &&
                (_collFilter == 0 || (_collFilter == 1) == (_owned.TryGetValue(d.id, out var c) && c > 0))).ToList();
            // The empty-state message changes depending on whether a search term is active.
            if (shown.Count == 0)
            {
                UIKit.Label(_collectionContent,
                    string.IsNullOrEmpty(_collSearchText) ? "Nothing here — try a different filter." : $"No pogs match \"{_collSearchText}\".",
                    16, new Color(0.7f, 0.72f, 0.78f), TextAnchor.MiddleCenter);
                return;
            }
            var grid = UIKit.GridSection(_collectionContent, new Vector2(150, 172), new Vector2(14, 14));
            foreach (var d in shown) MakePogTile(grid, d, false, true);
        }

        /// <summary>
        /// The chip indices 0, 1 and 2 are the same _collFilter values that BuildSetDetail tests.
        /// </summary>
        void BuildFilterChips()
        {
            var row = new GameObject("Filters", typeof(RectTransform));
            row.transform.SetParent(_collectionContent, false);
            var h = row.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 10; h.childAlignment = TextAnchor.MiddleCenter;
            h.childControlWidth = h.childControlHeight = true; h.childForceExpandWidth = false; h.childForceExpandHeight = true;
            row.AddComponent<LayoutElement>().preferredHeight = 46;
            MakeChip(row.transform, "ALL", 0);
            MakeChip(row.transform, "OWNED", 1);
            MakeChip(row.transform, "MISSING", 2);
        }

        void MakeChip(Transform host, string label, int idx)
        {
            bool on = _collFilter == idx;
            var o = new GameObject("Chip", typeof(RectTransform), typeof(Image), typeof(Button));
            o.transform.SetParent(host, false);
            var le = o.AddComponent<LayoutElement>(); le.preferredWidth = 148; le.preferredHeight = 42;
            var img = o.GetComponent<Image>();
            img.sprite = UISkin.RoundedFrame(22, 3); img.type = Image.Type.Sliced;
            img.color = on ? UISkin.Primary : new Color(0.16f, 0.16f, 0.22f, 0.98f);
            var t = UIKit.Label(o.transform, label, 17, on ? UISkin.Ink : new Color(0.82f, 0.85f, 0.9f), TextAnchor.MiddleCenter);
            t.font = UIKit.FontBold; t.raycastTarget = false;
            UIKit.Stretch(t.rectTransform);
            var b = o.GetComponent<Button>();
            b.targetGraphic = img;
            // Clicking the chip that is already active only plays the click; the view is rebuilt
            // only when the filter changes.
            b.onClick.AddListener(() => { AudioKit.Click(); if (_collFilter != idx) { _collFilter = idx; BuildCollectionUI(); } });
        }

        void BuildSlammersCollectionUI()
        {
            var slammers = _catalogData.slammers ?? Array.Empty<SlammerDefData>();
            // With no slammers in the catalog, only the status text is set and no grid is built.
            if (slammers.Length == 0) { _collectionStatus.text = "no slammers in catalog"; return; }
            int have = slammers.Count(s => _ownedSlammers.TryGetValue(s.id, out var c) && c > 0);
            UIKit.SectionHeader(_collectionContent, $"Slammers   ({have}/{slammers.Length})");
            var grid = UIKit.GridSection(_collectionContent, new Vector2(150, 172), new Vector2(14, 14));
            foreach (var s in slammers) MakeSlammerTile(grid, s, false);
            // This sums copies, while have counts distinct ids. Two copies of one slammer plus one
            // of another give have 2 and owned 3.
            int owned = _ownedSlammers.Values.Sum();
            _collectionStatus.text = owned == 0
                ? "Buy a Slammer Crate in the SHOP to collect more slammers"
                : $"{owned} slammer{(owned == 1 ? "" : "s")} owned · each throws differently";
        }

        // ── SHOP / CURRENCY ──────────────────────────────────────────────────
        void OpenShop()
        {
            // Without a login the shop is not loaded and the login screen is shown instead.
            if (!AuthSession.LoggedIn) { Show(Screen.Login); return; }
            EnsureMenuClient();
            _shopStatus.text = "loading…";
            ShowLoading(_pShop.transform, OpenShop);
            StartCoroutine(LoadShopThen());
        }

        IEnumerator LoadShopThen()
        {
            yield return LoadCatalog();
            bool loaded = false;
            // loaded is set only by the success callback. The error callback writes the message
            // into the shop status.
            yield return _menuClient.FetchShop(s => { loaded = true; _coins = s.coins; _packs = s.packs ?? Array.Empty<PackEntry>(); }, e => _shopStatus.text = e);
            HideLoading();
            // On failure the loading overlay is removed but the shop is not rebuilt, so the error
            // text stays visible.
            if (!loaded) yield break;
            if (_coinLabel != null) _coinLabel.text = _coins.ToString();
            BuildShopUI();
        }

        void BuildShopUI()
        {
            // Clears every earlier row before redrawing, so repeated builds do not stack duplicate
            // buttons.
            for (int i = _shopContent.childCount - 1; i >= 0; i--) Destroy(_shopContent.GetChild(i).gameObject);
            _shopStatus.text = $"{_coins} coins";
            UIKit.SectionHeader(_shopContent, "Earn coins by playing matches — spend them on packs for new pogs.");
            if (_packs.Length == 0) { UIKit.SectionHeader(_shopContent, "No packs available — check back soon"); return; }
            foreach (var p in _packs)
            {
                // Buttons for packs the player cannot afford are disabled, but OnOpenPack still
                // handles an INSUFFICIENT reply.
                bool canAfford = _coins >= p.cost;
                // Falls back to the raw setId when the catalog, its sets or a matching set is
                // missing.
                string setName = _catalogData?.sets?.FirstOrDefault(s => s.id == p.setId)?.name ?? p.setId;
                string summary = p.kind == "SLAMMER"
                    ? $"{p.pulls} random slammer{(p.pulls == 1 ? "" : "s")}"
                    : $"{p.pulls} random pog{(p.pulls == 1 ? "" : "s")} from the {setName} set";
                // Each button's lambda captures its own pack entry from this loop iteration.
                var b = UIKit.Button(_shopContent, $"{p.name}    —    {p.cost} coins\n<size=17><color=#aab2c0>{summary}</color></size>", () => StartCoroutine(OnOpenPack(p)), 84);
                b.interactable = canAfford;
            }
        }

        IEnumerator OnOpenPack(PackEntry p)
        {
            // _opening blocks a second open while a request is in flight, so a repeated tap
            // returns at once.
            if (_opening) yield break;
            _opening = true;
            _shopStatus.text = "opening…";
            OpenPackResp resp = null;
            yield return _menuClient.OpenPack(p.id, r => resp = r);
            // The flag is cleared before the result is checked, so a failed open does not lock out
            // later attempts.
            _opening = false;
            if (resp == null || !string.IsNullOrEmpty(resp.error))
            {
                // The INSUFFICIENT error code gets its own message. Any other failure shows the
                // server's message, or a generic one when there is no response at all.
                _shopStatus.text = resp != null && resp.error == "INSUFFICIENT" ? "not enough coins" : (resp?.message ?? "open failed");
                AudioKit.Error();
                yield break;
            }
            _coins = resp.coins;
            if (_coinLabel != null) _coinLabel.text = _coins.ToString();
            bool slammer = resp.kind == "SLAMMER";
            // new IDs = never-owned finds, to highlight across the reveal
            var newIds = new HashSet<string>();
            // Newness is decided in a separate pass before the counts are bumped, so it reflects
            // what was owned before this pack. The set also collapses repeats of the same id.
            foreach (var pid in resp.pulls ?? Array.Empty<string>())
            {
                bool had = slammer ? (_ownedSlammers.TryGetValue(pid, out var c) && c > 0) : (_owned.TryGetValue(pid, out var c2) && c2 > 0);
                if (!had) newIds.Add(pid);
            }
            // update local collection bookkeeping from the pulls
            foreach (var pid in resp.pulls ?? Array.Empty<string>())
            {
                // Every pull adds one to the count, so a duplicate within the pack adds two.
                if (slammer) _ownedSlammers[pid] = (_ownedSlammers.TryGetValue(pid, out var c) ? c : 0) + 1;
                else _owned[pid] = (_owned.TryGetValue(pid, out var c) ? c : 0) + 1;
            }
            ShowReveal(resp.pulls ?? Array.Empty<string>(), slammer, newIds);
            // Rebuilding the shop re-checks affordability against the new balance.
            BuildShopUI();
        }

        void ShowReveal(string[] pulls, bool slammers, HashSet<string> newIds = null)
        {
            // Any running reveal is stopped before its tiles are destroyed below.
            if (_revealAnim != null) { StopCoroutine(_revealAnim); _revealAnim = null; }
            for (int i = _revealContent.childCount - 1; i >= 0; i--) Destroy(_revealContent.GetChild(i).gameObject);
            string kind = slammers ? "slammer" : "pog";
            // When no newIds set is given, every pull is treated as new.
            int fresh = newIds != null ? newIds.Count : pulls.Length;
            _revealStatus.text = fresh > 0
                ? $"{fresh} NEW {kind}{(fresh == 1 ? "" : "s")} to your collection!"
                : $"{pulls.Length} {kind}{(pulls.Length == 1 ? "" : "s")} — all duplicates";
            // group duplicates: id → count
            var groups = new List<(string id, int count)>();
            // idx maps each id to its slot in groups, so the order of first appearance is kept.
            // Pulls [a, b, a] become [(a, 2), (b, 1)].
            var idx = new Dictionary<string, int>();
            foreach (var pid in pulls)
            {
                if (idx.TryGetValue(pid, out var k)) groups[k] = (pid, groups[k].count + 1);
                else { idx[pid] = groups.Count; groups.Add((pid, 1)); }
            }
            var made = new List<(UIKit.Tile tile, string rarity)>();
            foreach (var (id, count) in groups)
            {
                UIKit.Tile tile = null;
                // Rarity defaults to Common. Ids missing from the catalog produce no tile and are
                // left out of made.
                string rarity = "Common";
                if (slammers)
                {
                    var def = _catalogData?.slammers?.FirstOrDefault(x => x.id == id);
                    if (def != null) { tile = MakeSlammerTile(_revealContent, def, false); rarity = def.rarity; }
                }
                else
                {
                    var def = _catalogData?.defs?.FirstOrDefault(x => x.id == id);
                    if (def != null) { tile = MakePogTile(_revealContent, def, false, false); rarity = def.rarity; }
                }
                if (tile != null)
                {
                    tile.SetCount(count);
                    if (newIds != null && newIds.Contains(id)) TileBadge(tile, "NEW");
                    made.Add((tile, rarity));
                }
            }
            // start hidden for the animation
            foreach (var it in made)
            {
                // Each tile gets a CanvasGroup if it lacks one, so its whole content can fade
                // together. Alpha 0 and scale 0 keep it invisible until PopTile runs.
                if (it.tile?.Go == null) continue;
                var cgr = it.tile.Go.GetComponent<CanvasGroup>();
                if (cgr == null) cgr = it.tile.Go.AddComponent<CanvasGroup>();
                cgr.alpha = 0f;
                it.tile.Go.transform.localScale = Vector3.zero;
            }
            // The closing control is hidden here and shown again only when AnimateReveal finishes.
            if (_revealNice != null) _revealNice.gameObject.SetActive(false);
            if (_pReveal != null) _pReveal.SetActive(true);
            _revealAnim = StartCoroutine(AnimateReveal(made));
        }

        static float RarityRank(string r)
        {
            // Matching is exact and case-sensitive, unlike RarityColor, which normalises its input
            // first. Any unlisted tier ranks 0.
            switch (r) { case "Exotic": return 1f; case "Rare": return 0.66f; case "Uncommon": return 0.33f; default: return 0f; }
        }

        static Color RarityGlow(string r)
        {
            // rarity is a tier now, not a purity grade — warm gold stays the
            // premium "hit" color, Rare/Uncommon/Common get distinct cooler hues
            switch (r) { case "Exotic": return new Color(1f, 0.78f, 0.28f); case "Rare": return new Color(0.40f, 0.62f, 1f); case "Uncommon": return new Color(0.36f, 0.88f, 0.45f); default: return new Color(0.78f, 0.8f, 0.86f); }
        }

        /// <summary>
        /// An ease-out curve with overshoot: it returns 0 at u=0 and 1 at u=1. At u=0.5, t=-0.5
        /// gives 1 − 2.70158·0.125 + 1.70158·0.25 ≈ 1.088, so the scale goes past 1 and then
        /// settles.
        /// </summary>
        static float BackOut(float u) // small overshoot then settle
        {
            const float s = 1.70158f; const float s2 = s + 1f;
            u = Mathf.Clamp01(u);
            float t = u - 1f;
            return 1f + s2 * t * t * t + s * t * t;
        }

        /// <summary>
        /// Null-safe, and trims and lowercases, so " Rare " and "rare" are treated the same.
        /// </summary>
        static string NormRarity(string r) => (r ?? "").Trim().ToLowerInvariant();

        static Color RarityColor(string r)
        {
            switch (NormRarity(r))
            {
                case "common": return new Color(0.95f, 0.80f, 0.25f);
                case "uncommon": return new Color(0.40f, 0.85f, 0.50f);
                case "rare": return new Color(0.35f, 0.72f, 0.95f);
                case "epic": return new Color(0.98f, 0.55f, 0.18f);
                case "legendary": return new Color(1f, 0.82f, 0.28f);
                case "exotic": return new Color(1f, 0.82f, 0.28f);
                default: return new Color(0.78f, 0.8f, 0.86f);
            }
        }

        static Color RarityLabelColor(string r)
        {
            var n = NormRarity(r);
            // The legendary and exotic tiers get magenta labels; every other tier uses its
            // RarityColor.
            if (n == "legendary" || n == "exotic") return UISkin.Magenta; // magenta for the top tiers
            return RarityColor(r);
        }

        /// <summary>
        /// Null or empty rarity gives an empty label.
        /// </summary>
        static string RarityLabel(string r) => string.IsNullOrEmpty(r) ? "" : r.ToUpperInvariant();

        IEnumerator AnimateReveal(List<(UIKit.Tile tile, string rarity)> items)
        {
            yield return null; // let layout settle before scaling
            AudioKit.Whoosh(0.5f); // the "packs landing" swoosh as the reveal lifts off
            yield return new WaitForSecondsRealtime(0.12f);
            // find the single best pull (highest rarity, first of them)
            int best = -1; float bestRank = -1f;
            // The strict > keeps the first of equally ranked items. Ranks [0.33, 1, 1] pick index
            // 1.
            for (int i = 0; i < items.Count; i++) { float rk = RarityRank(items[i].rarity); if (rk > bestRank) { bestRank = rk; best = i; } }
            for (int i = 0; i < items.Count; i++)
            {
                var (tile, rarity) = items[i];
                if (tile?.Go == null) continue;
                var glowC = RarityGlow(rarity);
                var rank = RarityRank(rarity);
                // A hero is chosen only when the best pull ranks at least 0.66 (Rare or Exotic),
                // so a pack with nothing above Uncommon gets no fanfare.
                bool hero = i == best && bestRank >= 0.66f;
                // soft glow behind the card, scaled by rarity (or a flash+fanfare for the hero)
                var glow = UIKit.Glow(tile.Go.transform, new Color(glowC.r, glowC.g, glowC.b, 0f), new Vector2(240, 240), Vector2.zero, new Vector2(0.5f, 0.5f));
                glow.raycastTarget = false;
                glow.transform.SetAsFirstSibling();
                var cgr = tile.Go.GetComponent<CanvasGroup>();
                // Non-hero tiles pass a rank-scaled value to Clack: Uncommon at 0.33 gives 0.4 +
                // 0.5·0.33 ≈ 0.57.
                if (hero) { AudioKit.Win(); FlashScreen(glowC); } else AudioKit.Clack(Mathf.Lerp(0.4f, 0.9f, rank));
                // Waiting on PopTile makes the tiles appear one after another rather than all at
                // once.
                yield return PopTile(tile.Go.transform, cgr, glow, glowC, hero ? 1.7f : 1f);
                yield return new WaitForSecondsRealtime(hero ? 0.32f : 0.15f);
            }
            if (_revealNice != null) _revealNice.gameObject.SetActive(true);
            _revealAnim = null;
        }

        IEnumerator PopTile(Transform t, CanvasGroup cg, Image glow, Color glowC, float glowScale)
        {
            // Unscaled time keeps the pop running even when Time.timeScale is zero.
            float dur = 0.34f, e = 0f;
            // The loop also stops if the tile is destroyed mid-animation.
            while (e < dur && t != null)
            {
                e += Time.unscaledDeltaTime;
                float u = Mathf.Clamp01(e / dur);
                t.localScale = Vector3.one * BackOut(u);
                // Alpha reaches 1 at u = 1/1.6 = 0.625, before the scale has settled.
                if (cg != null) cg.alpha = Mathf.Clamp01(u * 1.6f);
                // The glow alpha follows a sine curve that peaks at u = 0.5. Clamp01 caps the
                // factor at 1, so a glowScale of 1.7 gives the same alpha as 1.
                if (glow != null) { float a = Mathf.Sin(u * Mathf.PI) * 0.65f * Mathf.Clamp01(glowScale); glow.color = new Color(glowC.r, glowC.g, glowC.b, a); }
                yield return null;
            }
            // Snaps to the exact final scale, alpha and glow, since the last frame's u can stop
            // short of these.
            if (t != null) t.localScale = Vector3.one;
            if (cg != null) cg.alpha = 1f;
            if (glow != null) glow.color = new Color(glowC.r, glowC.g, glowC.b, 0.22f * Mathf.Clamp01(glowScale));
        }

        void FlashScreen(Color c)
        {
            if (_pReveal == null) return;
            var go = new GameObject("Flash", typeof(RectTransform), typeof(Image));
            // The flash is stretched over the reveal panel and ignores raycasts, so it never
            // blocks clicks.
            var rt = (RectTransform)go.transform; rt.SetParent(_pReveal.transform, false); UIKit.Stretch(rt);
            var img = go.GetComponent<Image>(); img.raycastTarget = false;
            img.color = new Color(c.r, c.g, c.b, 0f);
            StartCoroutine(FlashFade(img));
        }
        IEnumerator FlashFade(Image img)
        {
            float e = 0f, dur = 0.45f;
            while (e < dur && img != null)
            {
                e += Time.unscaledDeltaTime;
                // The alpha rises to 0.30 at the midpoint (0.225 s) and falls back to 0.
                float a = Mathf.Sin(Mathf.Clamp01(e / dur) * Mathf.PI) * 0.30f;
                img.color = new Color(img.color.r, img.color.g, img.color.b, a);
                yield return null;
            }
            // The flash removes its own object once the fade ends.
            if (img != null) Destroy(img.gameObject);
        }

        void CloseReveal()
        {
            // Stops the reveal so it does not keep running on a hidden panel.
            if (_revealAnim != null) { StopCoroutine(_revealAnim); _revealAnim = null; }
            if (_pReveal != null) _pReveal.SetActive(false);
            // opening packs spends coins — refresh so the displayed
            // balance matches the server after the reveal closes
            StartCoroutine(RefreshCoins());
        }

        // refresh the coin header after something may have moved the balance;
        // best-effort — leaves the shown number alone if the fetch fails
        IEnumerator RefreshCoins()
        {
            // Only a success callback is passed, so a failed fetch leaves _coins and the label
            // unchanged.
            if (!AuthSession.LoggedIn) yield break;
            EnsureMenuClient();
            yield return _menuClient.FetchCurrency(c =>
            {
                _coins = c;
                if (_coinLabel != null) _coinLabel.text = c.ToString();
            });
        }

        // on a match-end result, pick up what the match was worth: coins (server
        // total delta across the match) and quests finished during it
        IEnumerator ShowMatchEarnings()
        {
            if (!AuthSession.LoggedIn) yield break;
            // These snapshots are compared with the refreshed values to measure what the match
            // earned.
            long before = _coins;
            int doneBefore = 0;
            foreach (var q in _quests ?? Array.Empty<QuestData>()) if (q.completed) doneBefore++;
            yield return RefreshCoins();
            // A delta is recorded only when there was a prior balance and it rose: 120 before and
            // 170 after gives 50. In any other case _resultCoinDelta is left as it was.
            if (before > 0 && _coins > before) _resultCoinDelta = _coins - before;
            EnsureMenuClient();
            yield return _menuClient.FetchQuests(r =>
            {
                _quests = r.quests ?? Array.Empty<QuestData>();
                int done = 0;
                foreach (var q in _quests) if (q.completed) done++;
                // Counts newly completed quests, floored at zero: 2 done before and 4 after gives
                // 2.
                _resultQuestsDone = Mathf.Max(0, done - doneBefore);
            }, _ => { });
            if (_resultQuestsDone > 0) AudioKit.Notify();
        }

        void OpenQuests()
        {
            if (!AuthSession.LoggedIn) { Show(Screen.Login); return; }
            EnsureMenuClient();
            _questsStatus.text = "loading…";
            ShowLoading(_pQuests.transform, OpenQuests);
            StartCoroutine(LoadQuestsThen());
        }

        IEnumerator LoadQuestsThen()
        {
            // A null response becomes an empty list, and an error is written to the status if the
            // label exists.
            yield return _menuClient.FetchQuests(q => _quests = q?.quests ?? Array.Empty<QuestData>(), e => { if (_questsStatus != null) _questsStatus.text = e; });
            HideLoading();
            // The quest UI is built even after a failed fetch, using whatever _quests holds.
            BuildQuestsUI();
            RefreshQuestsPod();
        }
    }
}
