/*
 * Builds the menu's tile widgets: progression tier nodes with claim buttons, pog and slammer
 * collection tiles that show 3D snapshots rendered into render textures, and the inspect overlay.
 * A collection tile is built one of two ways. An eager tile gets its own texture at once; these
 * are tracked in _tileRTs and freed together by ReleaseTileRTs. A lazy tile is registered in
 * _lazyTiles and gets a pooled texture only after LazyTilePass finds it near the viewport.
 * EnsureLazyRT then supplies that texture from _rtPool, from a new allocation below MaxLiveRT, or
 * by recycling the live tile unseen for longest, and RenderLazy draws into it. Art textures arrive
 * later through _artCache callbacks, so each callback checks that its tile or inspect target is
 * still current before it re-renders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TorneRex.Data;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        /// <summary>A collection tile whose render waits until it scrolls near the viewport.</summary>
        sealed class LazyTile
        {
            /// <summary>
            /// Measured in world space on every scan to test overlap with the expanded viewport.
            /// </summary>
            public RectTransform Rect;
            public PogDefData Def;
            public UIKit.Tile Tile;
            public bool Owned;
            /// <summary>
            /// Unscaled time of the last scan that found the tile near view; a tile whose value
            /// equals the current scan's time is in that scan's visible set.
            /// </summary>
            public float LastSeen;
            /// <summary>
            /// A non-null value marks the tile as live; recycling nulls it and pushes the texture
            /// back onto _rtPool.
            /// </summary>
            public RenderTexture RT;    // pooled; null while off-screen
        }

        /// <summary>
        /// Builds one track node at horizontal position x: a connector bar from the centre line, a
        /// frame 152 units above or below it, an icon, a label, and either a CLAIM button or a
        /// status line. A tier is claimable only when it is unlocked and not yet claimed.
        /// </summary>
        void MakeTierNode(TierData t, float x, bool above)
        {
            // With above true the frame centre sits at y = 152; with above false it sits at y =
            // -152.
            float frameY = (above ? 1f : -1f) * 152f;
            bool claimable = t.unlocked && !t.claimed;
            var conn = new GameObject("Conn", typeof(RectTransform), typeof(Image));
            var cr = (RectTransform)conn.transform;
            cr.SetParent(_progContent, false);
            // A pivot y of 0 makes the 59-tall connector grow upward from the centre line, and a
            // pivot y of 1 makes it hang downward, so it always meets its frame.
            cr.anchorMin = cr.anchorMax = new Vector2(0, 0.5f); cr.pivot = new Vector2(0.5f, above ? 0f : 1f);
            cr.anchoredPosition = new Vector2(x, 0f); cr.sizeDelta = new Vector2(5f, 59f);
            var ci = conn.GetComponent<Image>(); ci.color = t.unlocked ? new Color(0.96f, 0.72f, 0.14f, 0.55f) : new Color(1f, 1f, 1f, 0.12f); ci.raycastTarget = false;
            var frame = new GameObject("Tier" + t.level, typeof(RectTransform), typeof(Image));
            var fr = (RectTransform)frame.transform; fr.SetParent(_progContent, false);
            fr.anchorMin = fr.anchorMax = new Vector2(0, 0.5f); fr.pivot = new Vector2(0.5f, 0.5f);
            fr.anchoredPosition = new Vector2(x, frameY); fr.sizeDelta = new Vector2(168, 210);
            // The fill is chosen in priority order: dark gold when claimable, the panel colour
            // when unlocked but claimed, and a dark locked tone otherwise.
            var img = frame.GetComponent<Image>(); img.sprite = UISkin.RoundedFrame(22, 3); img.type = Image.Type.Sliced; img.color = claimable ? new Color(0.20f, 0.18f, 0.07f, 0.99f) : t.unlocked ? UISkin.Panel : new Color(0.10f, 0.09f, 0.13f, 0.96f);
            if (claimable)
            {
                // The glow exists only on claimable nodes, so it marks the ones the player can act
                // on.
                var bg = new GameObject("Glow", typeof(RectTransform), typeof(Image));
                var br = (RectTransform)bg.transform; br.SetParent(fr, false); UIKit.Stretch(br);
                // These offsets extend the stretched glow 4 units past the frame on every side, so
                // it shows as a rim.
                br.offsetMin = new Vector2(-4, -4); br.offsetMax = new Vector2(4, 4);
                var bi = bg.GetComponent<Image>(); bi.sprite = UISkin.RoundedFrame(22, 3); bi.type = Image.Type.Sliced;
                // Moving the glow to the first child slot keeps the icon, label and button, added
                // later, drawn on top of it.
                bi.color = UISkin.Primary; bi.raycastTarget = false; br.SetAsFirstSibling();
            }
            Color icon = TierIconColor(t);
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            var ir = (RectTransform)iconGo.transform; ir.SetParent(fr, false);
            ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 1f); ir.pivot = new Vector2(0.5f, 1f);
            ir.anchoredPosition = new Vector2(0, -14); ir.sizeDelta = new Vector2(84, 84);
            // A corner radius of 42 on the 84-unit box makes the coin icon nearly round; every
            // other reward type gets a square-ish 14 radius.
            var ii = iconGo.GetComponent<Image>(); ii.sprite = UISkin.RoundedFrame(t.type == "coins" ? 42 : 14, 2);
            ii.type = Image.Type.Sliced; ii.color = t.unlocked ? icon : new Color(icon.r, icon.g, icon.b, 0.4f); ii.raycastTarget = false;
            // Coins show their amount, slammers show a star, and any other type falls back to
            // "PACK".
            string iconText = t.type == "coins" ? t.amount.ToString() : (t.type == "slammer" ? "★" : "PACK");
            var il = UIKit.Label(iconGo.transform, iconText, t.type == "slammer" ? 34 : (t.type == "coins" ? 22 : 18), UISkin.Ink, TextAnchor.MiddleCenter);
            UIKit.Stretch(il.rectTransform); il.font = UIKit.FontBold; il.raycastTarget = false;
            var lt = UIKit.Label(frame.transform, t.label, 16, t.unlocked ? Color.white : UISkin.TextDim, TextAnchor.UpperCenter);
            var lr = lt.rectTransform; lr.anchorMin = new Vector2(0, 1f); lr.anchorMax = new Vector2(1, 1f); lr.pivot = new Vector2(0.5f, 1f);
            lr.offsetMin = new Vector2(8, -150); lr.offsetMax = new Vector2(-8, -106); lt.raycastTarget = false;
            if (claimable)
            {
                // The lambda captures this node's TierData, so the button claims exactly this
                // level.
                var claim = UIKit.Button(frame.transform, "CLAIM", () => ClaimTierNow(t), 44);
                var sr = (RectTransform)claim.transform;
                sr.anchorMin = new Vector2(0.5f, 0f); sr.anchorMax = new Vector2(0.5f, 0f); sr.pivot = new Vector2(0.5f, 0f);
                sr.anchoredPosition = new Vector2(0, 14); sr.sizeDelta = new Vector2(132, 48);
                // Claimable nodes stop here, so they never get the CLAIMED/LOCKED status label.
                return;
            }
            // A non-claimable node is either claimed (green) or still locked (dim);
            // unlocked-but-unclaimed nodes returned above.
            var s = UIKit.Label(frame.transform, t.claimed ? "CLAIMED" : "LOCKED", 15, t.claimed ? new Color(0.4f, 0.85f, 0.5f) : UISkin.TextDim, TextAnchor.LowerCenter);
            var sr2 = s.rectTransform; sr2.anchorMin = new Vector2(0, 0); sr2.anchorMax = new Vector2(1, 0); sr2.pivot = new Vector2(0.5f, 0);
            sr2.offsetMin = new Vector2(0, 16); sr2.offsetMax = new Vector2(0, 40); s.raycastTarget = false;
        }

        void ClaimTierNow(TierData t)
        {
            // The null check comes before EnsureMenuClient, so a null tier starts no request.
            if (t == null) return;
            // This makes sure _menuClient exists before the coroutine dereferences it.
            EnsureMenuClient();
            StartCoroutine(DoClaimTier(t));
        }

        IEnumerator DoClaimTier(TierData t)
        {
            _progStatus.text = "claiming…";
            TierClaimResp resp = null;
            // The yield waits for the request to finish; resp stays null if the callback never
            // runs, and the failure branch then shows "claim failed".
            yield return _menuClient.ClaimTier(t.level, r => resp = r);
            if (resp != null && resp.claimed)
            {
                AudioKit.Success();
                if (resp.pulls != null)
                    foreach (var id in resp.pulls)
                    {
                        // Each id in pulls adds one copy, so duplicates stack; with pulls
                        // ["a","a"] and one copy of "a" already owned, the count becomes 3.
                        // resp.slammers picks which ownership map is updated.
                        if (resp.slammers) _ownedSlammers[id] = (_ownedSlammers.TryGetValue(id, out var c) ? c : 0) + 1;
                        else _owned[id] = (_owned.TryGetValue(id, out var n) ? n : 0) + 1;
                    }
                // Coin rewards only refresh the balance; any other reward with a non-empty pulls
                // array opens the reveal.
                if (resp.type == "coins") { yield return RefreshCoins(); }
                else if (resp.pulls != null && resp.pulls.Length > 0) ShowReveal(resp.pulls, resp.slammers, null);
                // Reloading progression rebuilds the nodes, so this tier redraws as claimed.
                yield return LoadProgressionThen();  // refresh node states
            }
            else { if (_progStatus != null) _progStatus.text = resp?.message ?? "claim failed"; AudioKit.Error(); }
        }

        /// <summary>The card frame: a rarity backdrop sprite when one exists,
        /// otherwise a rounded rarity-colored plate with a text badge.</summary>
        void ApplyRarityFrame(UIKit.Tile tile, string rarity, bool owned, bool withLabel)
        {
            // A null backdrop selects the fallback plate path; otherwise the backdrop sprite
            // becomes the tile background.
            var backdrop = UISkin.RarityFrame(rarity);
            if (backdrop == null)
            {
                var c = RarityColor(rarity);
                if (tile.Bg != null)
                {
                    tile.Bg.sprite = UISkin.RoundedFrame(22, 3); tile.Bg.type = Image.Type.Sliced;
                    // Unowned tiles get a flat grey plate whatever the rarity, so ownership reads
                    // before rarity.
                    tile.Bg.color = owned ? c : new Color(0.30f, 0.30f, 0.35f, 1f);
                    // Inner dark plate (hierarchy) — low-contrast folio border.
                    var inner = new GameObject("Inner", typeof(RectTransform), typeof(Image));
                    // The inner plate is inset 3 units on every side, leaving a 3-unit ring of the
                    // rarity colour visible around it.
                    var ir = (RectTransform)inner.transform; ir.SetParent(tile.Go.transform, false);
                    ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one;
                    ir.offsetMin = new Vector2(3, 3); ir.offsetMax = new Vector2(-3, -3);
                    var ii = inner.GetComponent<Image>(); ii.sprite = UISkin.RoundedFrame(22, 3); ii.type = Image.Type.Sliced;
                    ii.color = new Color(0.09f, 0.10f, 0.13f, 1f); ii.raycastTarget = false;
                    // As the first child, the plate draws behind the render, name and count.
                    inner.transform.SetAsFirstSibling();
                }
                // Without a label only the plate changes; the render, name and badge layout stay
                // as they were.
                if (!withLabel) return;
                if (tile.Render3D != null)
                {
                    var pr = (RectTransform)tile.Render3D.transform;
                    // The tile is stacked in three bands: render at 0.36–0.97 of the height, name
                    // at 0.19–0.35, and badge at 0.03–0.185.
                    pr.anchorMin = new Vector2(0.06f, 0.36f); pr.anchorMax = new Vector2(0.94f, 0.97f);
                }
                if (tile.Name != null)
                {
                    var nr = (RectTransform)tile.Name.transform;
                    nr.anchorMin = new Vector2(0.04f, 0.19f); nr.anchorMax = new Vector2(0.96f, 0.35f);
                    tile.Name.fontSize = 16;
                }
                // The badge is grey for unowned cards, matching the grey plate.
                var badge = UIKit.Label(tile.Go.transform, RarityLabel(rarity), 13,
                    owned ? RarityLabelColor(rarity) : new Color(0.5f, 0.5f, 0.55f), TextAnchor.UpperCenter);
                badge.font = UIKit.FontBold; badge.raycastTarget = false;
                var bR = (RectTransform)badge.transform;
                bR.anchorMin = new Vector2(0.04f, 0.03f); bR.anchorMax = new Vector2(0.96f, 0.185f);
                bR.offsetMin = Vector2.zero; bR.offsetMax = Vector2.zero;
                return;
            }
            // Asset backdrop: the 3D render fills the frame interior.
            if (tile.Bg != null)
            {
                // A Simple image with preserveAspect off stretches the backdrop to the tile's
                // exact rect.
                tile.Bg.sprite = backdrop; tile.Bg.type = Image.Type.Simple; tile.Bg.preserveAspect = false;
                // Unowned cards keep the backdrop but tint it grey.
                tile.Bg.color = owned ? Color.white : new Color(0.52f, 0.52f, 0.58f, 1f);
            }
            // These anchors keep the render inside the backdrop's interior: 5.5%–94.5% across and
            // 14.8%–92.4% up; zeroed offsets make the anchors exact.
            Vector2 inset = new Vector2(0.055f, 0.148f), inset2 = new Vector2(0.945f, 0.924f);
            if (tile.Render3D != null)
            {
                var pr = (RectTransform)tile.Render3D.transform;
                pr.anchorMin = inset; pr.anchorMax = inset2; pr.offsetMin = Vector2.zero; pr.offsetMax = Vector2.zero;
            }
            // Asset tiles: the frame+badge carry the rarity readout — no text chrome.
            if (tile.Art != null) tile.Art.enabled = false;
            if (tile.Name != null) tile.Name.enabled = false;
            // Count sits in the top-right corner.
            if (tile.Count != null)
            {
                // The count fills the box from (0.62, 0.83) to (0.95, 0.965) of the tile.
                var cr = (RectTransform)tile.Count.transform;
                cr.anchorMin = new Vector2(0.62f, 0.83f); cr.anchorMax = new Vector2(0.95f, 0.965f);
                cr.offsetMin = Vector2.zero; cr.offsetMax = Vector2.zero;
            }
        }

        // ---------- content tiles (collection sections) ----------

        UIKit.Tile MakePogTile(Transform grid, PogDefData d, bool selectable = false, bool lazy = false)
        {
            // An id missing from _owned counts as zero, which makes the tile locked.
            int n = _owned.TryGetValue(d.id, out var c) ? c : 0;
            bool owned = n > 0;
            // A missing or unparsable faceUpColor falls back to grey for the art tint.
            if (!ColorUtility.TryParseHtmlString(d.faceUpColor ?? "", out var pog)) pog = Color.gray;
            // Only owned tiles get a click handler that opens the inspector.
            var tile = UIKit.MakeTile(grid,
                owned ? (Action)(() => OpenInspect(d)) : null);   // locked = silhouette
            // Disabling the button and removing its transition stops locked tiles from showing
            // hover or press states.
            if (!owned && tile.Button != null) { tile.Button.transition = Selectable.Transition.None; tile.Button.interactable = false; }
            // The art callback compares this key before re-rendering, so the texture is written
            // only while the tile still shows this def.
            tile.Key = d.id;
            tile.SetLabel(d.displayName);
            tile.SetCount(n);
            // Locked tiles darken to 22% of the pog colour; for example (1, 0.5, 0) becomes (0.22,
            // 0.11, 0).
            tile.SetArt(null, owned ? pog : new Color(pog.r * 0.22f, pog.g * 0.22f, pog.b * 0.22f));
            ApplyRarityFrame(tile, d.rarity, owned, withLabel: true);
            // The same grey tint is applied to the 3D render, so locked cards read as silhouettes.
            if (tile.Render3D != null) tile.Render3D.color = owned ? Color.white : new Color(0.32f, 0.32f, 0.36f, 1f);

            // Lazy tiles return early with the render hidden and no texture; LazyTilePass supplies
            // one later.
            if (lazy)
            {
                // Viewport-lazy: no RT/snapshot until the tile scrolls near view.
                if (tile.Render3D != null) tile.Render3D.gameObject.SetActive(false);
                // LastSeen starts at -999 so the tile cannot match a scan's time until a scan
                // actually sees it.
                _lazyTiles.Add(new LazyTile { Rect = (RectTransform)tile.Go.transform, Def = d, Tile = tile, Owned = owned, LastSeen = -999f });
                return tile;
            }

            // Each tile snapshots its own copy of the SAME 3D pog asset.
            var rt = PogStudio.NewRT(220);
            // Eager textures are tracked only in _tileRTs; they are neither pooled nor counted in
            // _liveRT.
            _tileRTs.Add(rt);
            tile.SetRenderTexture(rt);
            // The first snapshot uses no art texture; the callback below repeats it once the motif
            // arrives.
            RenderTileSnapshot(d, null, rt);   // immediate: the REAL 3D pog, natural colors
            if (!string.IsNullOrEmpty(d.frontArtHash) && _artCache != null)
            {
                // These copies let the callback tell whether the tile was destroyed or reassigned
                // before the texture loaded.
                var cap = tile; var key = d.id; var crt = rt;
                _artCache.GetTexture(d.frontArtHash, tex =>
                {
                    // A destroyed GameObject compares equal to null in Unity, so rebuilt grids
                    // drop stale callbacks here.
                    if (cap.Go == null || cap.Key != key || crt == null) return;
                    RenderTileSnapshot(d, tex, crt);   // re-snapshot with the real motif
                });
            }
            return tile;
        }

        /// <summary>
        /// Returns without drawing if the studio, catalog, texture or catalog entry is missing;
        /// otherwise it always shoots the front rotation.
        /// </summary>
        void RenderTileSnapshot(PogDefData d, Texture2D frontTex, RenderTexture rt)
        {
            if (_studio == null || _catalog == null || rt == null) return;
            var so = _catalog.Get(d.id); if (so == null) return;
            _studio.Snapshot(so, frontTex, rt, PogStudio.FrontRot); // ALWAYS the motif front
        }

        /// <summary>
        /// Slammer tiles are always rendered eagerly; selectable tiles toggle deck membership, and
        /// the others open the slammer inspector even when unowned.
        /// </summary>
        UIKit.Tile MakeSlammerTile(Transform grid, SlammerDefData s, bool selectable)
        {
            int n = _ownedSlammers.TryGetValue(s.id, out var c) ? c : 0;
            bool owned = n > 0;
            if (!ColorUtility.TryParseHtmlString(s.colorHex ?? "", out var col)) col = new Color(0.72f, 0.72f, 0.75f);
            // The tile is declared first so the toggle lambda can capture the variable and receive
            // the tile MakeTile returns.
            UIKit.Tile tile = null;
            tile = UIKit.MakeTile(grid,
                selectable
                    ? (Action)(() => ToggleDeckSlammer(s.id, tile))
                    : () => OpenInspectSlammer(s));
            // The "slm:" prefix keeps slammer keys apart from pog keys that use bare ids.
            tile.Key = "slm:" + s.id;
            tile.SetLabel(s.displayName);
            tile.SetCount(n);
            // Locked slammers should NOT take the slammer look: dim silhouette
            // (greys the 3D copy below too) so "owned" reads at a glance.
            tile.SetDim(!owned);
            tile.SetArt(null, owned ? col : new Color(col.r * 0.22f, col.g * 0.22f, col.b * 0.22f));
            // Slammers already in the deck start selected.
            if (selectable && _deckSlammers.Contains(s.id)) tile.SetSelected(true);
            // Each tile snapshots its own copy of the SAME 3D slammer asset.
            var rt = PogStudio.NewRT(220);
            _tileRTs.Add(rt);
            tile.SetRenderTexture(rt);
            if (tile.Render3D != null) tile.Render3D.color = owned ? Color.white : new Color(0.32f, 0.32f, 0.36f, 1f);
            RenderSlammerSnapshot(s, rt);
            // Selectable tiles are indexed by slammer id; a later tile with the same id replaces
            // the earlier entry.
            if (selectable) _deckSlammerTiles[s.id] = tile;
            return tile;
        }

        /// <summary>
        /// Slammers use SnapshotRot and no art texture, unlike pog tiles, which use the front
        /// rotation plus art.
        /// </summary>
        void RenderSlammerSnapshot(SlammerDefData s, RenderTexture rt)
        {
            if (_studio == null || _catalog == null || rt == null) return;
            var so = _catalog.GetSlammer(s.id); if (so == null) return;
            _studio.Snapshot(so, null, rt, PogStudio.SnapshotRot);
        }

        /// <summary>
        /// Frees every eager tile texture: Release drops its GPU memory and Destroy removes the
        /// object. Lazy-pool textures are untouched.
        /// </summary>
        void ReleaseTileRTs()
        {
            foreach (var rt in _tileRTs) if (rt != null) { rt.Release(); Destroy(rt); }
            // Clearing the list keeps the next rebuild from releasing the same textures again.
            _tileRTs.Clear();
        }

        // Debounced collection refresh — coalesces bursts into one rebuild.
        void DebounceCollectionRebuild()
        {
            // Cancelling any pending timer means the rebuild runs 0.22 s after the last call in a
            // burst, not once per call.
            if (_collDebounce != null) StopCoroutine(_collDebounce);
            _collDebounce = StartCoroutine(DebounceThen());
        }

        IEnumerator DebounceThen()
        {
            // Realtime waiting keeps the delay independent of Time.timeScale.
            yield return new WaitForSecondsRealtime(0.22f);
            // The handle is cleared before building, so a call made during the build starts a
            // fresh timer rather than stopping a finished one.
            _collDebounce = null;
            BuildCollectionUI();
        }

        /// <summary>
        /// Returns lazy textures to the pool instead of destroying them, so _liveRT still counts
        /// them and later tiles reuse them.
        /// </summary>
        void ClearLazyTiles()
        {
            foreach (var lt in _lazyTiles)             // returns their RTs to the pool
            {
                if (lt.RT != null) { _rtPool.Push(lt.RT); lt.RT = null; }
            }
            _lazyTiles.Clear();
        }

        /// <summary>
        /// Builds an axis-aligned world rect from the bottom-left corner (index 0) and top-right
        /// corner (index 2); a box from (10, 20) to (110, 70) gives width 100 and height 50.
        /// </summary>
        static Rect WorldRect(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);   // bottom-left world corner = corners[0]
            return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
        }

        /// <summary>Renders lazy tiles as they come near the viewport. Cheap rect pass.</summary>
        void LazyTilePass()
        {
            // With no lazy tiles or no viewport set, the pass does nothing.
            if (_lazyTiles.Count == 0 || _lazyViewport == null) return;
            _lazyAccum += Time.unscaledDeltaTime;
            // A scan runs only after 0.06 s of unscaled time has built up; any leftover is dropped
            // when the accumulator resets.
            if (_lazyAccum < 0.06f) return;            // ~16 Hz scan
            _lazyAccum = 0f;

            var vpR = WorldRect(_lazyViewport);
            // The view band extends 35% of the viewport height above and below; an 800-high
            // viewport gives a 280 margin and a 1360-high band. Width is not expanded.
            float m = vpR.height * 0.35f;              // activation margin
            var view = new Rect(vpR.xMin, vpR.yMin - m, vpR.width, vpR.height + 2 * m);
            // This single timestamp tags the visible set; the equality checks below work because
            // every seen tile is assigned this exact value.
            float now = Time.unscaledTime;

            // Mark visible tiles (cheap rect pass; RT acquisition capped below).
            _lazyTiles.RemoveAll(lt => lt == null || lt.Rect == null);
            foreach (var lt in _lazyTiles)
            {
                var r = WorldRect(lt.Rect);
                // Passing true for allowInverse lets rects with negative width or height still
                // overlap correctly.
                if (view.Overlaps(r, true)) lt.LastSeen = now;
            }
            // Cap the heavy pass: fresh-visible tiles (LastSeen==now) either
            // take a free RT or RECYCLE the tile already off-screen for longest.
            // At most 6 heavy passes per scan so a fast scroll can't hitch;
            // cards just pop in over frames.
            int budget = 6;
            foreach (var lt in _lazyTiles)
            {
                // Tiles that are off-screen or already live are skipped; off-screen live tiles
                // keep their texture until it is recycled.
                if (lt.LastSeen != now || lt.RT != null) continue;   // not visible OR already live
                // The return ends the whole scan after six renders; the remaining visible tiles
                // are handled on later scans.
                if (budget <= 0) return;
                // The budget is spent only when a texture was obtained and rendered.
                if (EnsureLazyRT(lt, now)) { RenderLazy(lt); budget--; }
            }
        }

        /// <summary>True if lt holds an RT now (taken free, or recycled off-screen).</summary>
        bool EnsureLazyRT(LazyTile lt, float now)
        {
            // Sources are tried in order: the free pool, then a new texture while _liveRT is below
            // MaxLiveRT, then recycling.
            if (lt.RT != null) return true;
            if (_rtPool.Count > 0) lt.RT = _rtPool.Pop();
            else if (_liveRT < MaxLiveRT) { lt.RT = PogStudio.NewRT(220); _liveRT++; }
            else
            {
                // At cap: recycle the tile off-screen for longest.
                LazyTile stale = null;
                // This picks the live tile with the oldest LastSeen, leaving out every tile marked
                // in the current scan.
                foreach (var c in _lazyTiles)
                    if (c.RT != null && c.LastSeen != now)   // ← don't steal the just-marked visible set
                        if (stale == null || c.LastSeen < stale.LastSeen) stale = c;
                // If every live texture belongs to a currently visible tile, the request fails and
                // the tile stays blank until a later scan.
                if (stale == null) return false;
                ReleaseLazyTile(stale);
                // ReleaseLazyTile has just pushed the stolen texture, so Pop returns that same
                // texture.
                lt.RT = _rtPool.Count > 0 ? _rtPool.Pop() : null;   // released RT goes LIFO back into the pool
            }
            if (lt.RT == null) return false;
            lt.Tile.SetRenderTexture(lt.RT);
            // Binding a new texture resets the tint, so locked tiles are greyed again.
            if (lt.Tile.Render3D != null) lt.Tile.Render3D.color = lt.Owned ? Color.white : new Color(0.32f, 0.32f, 0.36f, 1f);
            return true;
        }

        /// <summary>Recycle an out-of-view tile's RT back to the pool.</summary>
        void ReleaseLazyTile(LazyTile lt)
        {
            // A tile without a texture is not live, so there is nothing to return.
            if (lt.RT == null) return;   // not live — nothing to recycle
            _rtPool.Push(lt.RT);
            lt.RT = null;                // reset to poster state (blank render area)
            if (lt.Tile != null && lt.Tile.Render3D != null)
            {
                // Dropping the reference stops the image from showing a texture now owned by
                // another tile.
                lt.Tile.Render3D.texture = null;             // drop the RT ref
                // Hiding the render leaves a blank area until the tile is made live again.
                lt.Tile.Render3D.gameObject.SetActive(false); // stop CanvasRenderer drawing it
            }
        }

        /// <summary>Snapshot the lazy tile into its assigned (pooled) RT.</summary>
        void RenderLazy(LazyTile lt)
        {
            // Draws the plain snapshot first, then draws again if motif art arrives.
            RenderTileSnapshot(lt.Def, null, lt.RT);
            if (!string.IsNullOrEmpty(lt.Def.frontArtHash) && _artCache != null)
            {
                var def = lt.Def; var rt = lt.RT;
                _artCache.GetTexture(def.frontArtHash, tex =>
                {
                    // The callback checks that the tile still holds the same texture, because that
                    // texture may have been recycled to another tile while the art loaded.
                    if (rt != null && lt.RT == rt) RenderTileSnapshot(def, tex, rt);
                });
            }
        }

        /// <summary>
        /// Silently does nothing without a studio, catalog or catalog entry. Otherwise it shows the
        /// pog in the inspect overlay, clears the slammer target so only one is active, and reuses
        /// one 1024 texture created on first open.
        /// </summary>
        void OpenInspect(PogDefData d)
        {
            if (_studio == null || _catalog == null) return;
            var so = _catalog.Get(d.id);
            if (so == null) return;
            _inspectDef = so;
            _inspectSlammer = null;
            _inspectRot = PogStudio.FrontRot;             // reset drag orientation on open
            _inspecting = true;
            if (_inspectRT == null) _inspectRT = PogStudio.NewRT(1024);
            _inspectImg.texture = _inspectRT;
            int n = _owned.TryGetValue(d.id, out var c) ? c : 0;
            // Stats are formatted to two decimals inside a rich-text size tag; ownership shows the
            // copy count or "locked".
            _inspectInfo.text = $"{d.displayName}\n<size=20>{d.rarity} · radius {d.radius:0.00} · mass {d.mass:0.00} · stability {d.baseStability:0.00}"
                              + (n > 0 ? $" · owned x{n}" : " · locked") + "</size>";
            // The studio is configured without art first, so the overlay shows something at once.
            _studio.Configure(so, null);                  // configure first, then render
            _studio.Render(_inspectRT, _inspectRot);
            _pInspect.SetActive(true);
            if (!string.IsNullOrEmpty(d.frontArtHash) && _artCache != null)
            {
                var capSo = so;                           // stale guard against _inspectDef
                _artCache.GetTexture(d.frontArtHash, tex =>
                {
                    // The art is dropped if the overlay was closed or another item was opened
                    // before it arrived.
                    if (!_inspecting || _inspectDef != capSo) return;
                    _studio.Configure(capSo, tex);
                    _studio.Render(_inspectRT, _inspectRot);   // re-snap with the real motif front
                });
            }
        }

        /// <summary>
        /// Mirrors the pog inspector for slammers, with no art step; an empty material shows a
        /// dash.
        /// </summary>
        void OpenInspectSlammer(SlammerDefData s)
        {
            if (_studio == null || _catalog == null) return;
            var so = _catalog.GetSlammer(s.id);
            if (so == null) return;
            _inspectSlammer = so;
            _inspectDef = null;
            _inspectRot = PogStudio.FrontRot;
            _inspecting = true;
            if (_inspectRT == null) _inspectRT = PogStudio.NewRT(1024);
            _inspectImg.texture = _inspectRT;
            int n = _ownedSlammers.TryGetValue(s.id, out var c) ? c : 0;
            string mat = string.IsNullOrEmpty(s.material) ? "—" : s.material;
            // The slammer info adds a second stats line for friction, bounce, curl, back/side and
            // impact.
            _inspectInfo.text = $"{s.displayName}\n<size=20>{s.rarity} · {mat} · radius {s.radius:0.00} · mass {s.mass:0.00}\n"
                              + $"friction {s.dynamicFriction:0.00} · bounce {s.bounciness:0.00} · curl {s.curlAuthority:0.00} · back/side {s.backSideAuthority:0.00} · impact ×{s.baseImpactMultiplier:0.00}"
                              + (n > 0 ? $" · owned ×{n}" : " · locked") + "</size>";
            _studio.Configure(so, null);
            _studio.Render(_inspectRT, _inspectRot);
            _pInspect.SetActive(true);
        }

        /// <summary>
        /// The inspect texture is kept for reuse; clearing _inspecting is enough for pending art
        /// callbacks to skip.
        /// </summary>
        void CloseInspect()
        {
            _inspecting = false;
            _inspectSlammer = null;
            if (_pInspect != null) _pInspect.SetActive(false);
        }

        // Dynamic wordmark sizing — wide-and-short on a phone, tall on desktop.
        // Recomputed from the current root rect every call.
        void LayoutLogo()
        {
            // Example: a 1600×1000 root gives colW = max(160, 768 − 52) = 716, hCap = 716, vCap =
            // min(230, 220) = 220; 716 / 2.2767 ≈ 314.5 exceeds 220, so the logo becomes about
            // 500.9 × 220.
            if (_canvas == null) return;
            var cr = _root; float w = cr.rect.width, h = cr.rect.height;
            float colW = Mathf.Max(160f, w * 0.48f - 52f);       // menu's left glass-column, minus padding
            float hCap = Mathf.Min(LogoMaxW, colW);              // never wider than its column
            float vCap = Mathf.Min(LogoMaxH, h * 0.22f);         // < header zone of the window
            float lw = hCap, lh = lw / LogoAspect;               // max width within height cap
            // When the width-limited height does not fit, height becomes the binding limit and
            // width is recomputed from the aspect ratio.
            if (lh > vCap) { lh = vCap; lw = lh * LogoAspect; }  // … else clamp by vertical space
            if (_logoRt != null) _logoRt.sizeDelta = new Vector2(lw, lh);
            // In the example above the nav sits at y = −(34 + 220 + 30) = −284; without a logo a
            // 120 height is assumed.
            if (_navRt != null)    // 34 padding + logo + breathing gap
                _navRt.anchoredPosition = new Vector2(70f, -(34f + (_logoRt != null ? lh : 120f) + 30f));
        }
    }
}
