// MenuUI — TorneRex HOME menu + router. Coordinator, not a screen.
// This part: bottom-nav pods, the screen-load loading indicator and the bottom toast.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // BOTTOM POD
        // ---------------------------------------------------------------

        /// NEWS plaque button, plus its hidden unread badge and its title/subtitle labels.
        void BuildNewsPlaque(RectTransform bar, float iconBarX)
        {
            var normal = UISkin.LoadTexSprite("UI/news_normal");
            var hover = UISkin.LoadTexSprite("UI/news_hover");
            // Both sprites load by resource path and either may be null, so the code below falls
            // back instead of failing.
            float aspect = normal != null && normal.rect.height > 0f ? normal.rect.width / normal.rect.height : 2.6433203f;
            // s scales each pixel size in this method; BottomSection uses the same 1.4.
            float s = 1.4f;
            float plaqueH = 56f * s;
            // Width follows the normal sprite's aspect, or the fixed ratio when there is no sprite
            // or its height is zero. Example: height 56 × 1.4 = 78.4, width 78.4 × 2.6433203 ≈
            // 207.2.
            float plaqueW = plaqueH * aspect;
            // The plaque's center sits right of iconBarX by 0.284 of its width, about 58.9 units
            // when the width is 207.2.
            float px = iconBarX + 0.284f * plaqueW;

            var go = new GameObject("Pod_NEWS", typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = (RectTransform)go.transform; rt.SetParent(bar, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(plaqueW, plaqueH);
            rt.anchoredPosition = new Vector2(px, 0f);
            var img = go.GetComponent<Image>();
            img.preserveAspect = true;
            img.sprite = normal;
            // Without a sprite the image draws as a dark solid block, so the plaque stays visible
            // and still catches taps.
            if (normal == null) img.color = new Color(0.05f, 0.04f, 0.06f, 1f);
            var rail = go.GetComponent<Button>();
            rail.targetGraphic = img;
            // The sprite swap is set only when hover art exists; otherwise the Button keeps its
            // default transition.
            if (hover != null)
            {
                rail.transition = Selectable.Transition.SpriteSwap;
                // selectedSprite is the normal art, so after a click the plaque does not keep the
                // hover look while it holds focus.
                rail.spriteState = new SpriteState { highlightedSprite = hover, pressedSprite = hover, selectedSprite = normal };
            }
            // The click sound plays before the router switches to the News screen.
            rail.onClick.AddListener(() => { AudioKit.Click(); Show(Screen.News); });

            float badgeD = 24f * s;
            var badgeGo = new GameObject("NewsBadge", typeof(RectTransform), typeof(Image));
            // The badge is a sibling under the bar, created after the plaque, so it draws above
            // the plaque and is not tinted by the plaque's button transitions.
            var bg = (RectTransform)badgeGo.transform; bg.SetParent(bar, false);
            bg.pivot = bg.anchorMin = bg.anchorMax = new Vector2(0.5f, 0.5f);
            bg.sizeDelta = new Vector2(badgeD, badgeD);
            // Badge center is iconBarX + 22.4 across and 78.4 × 0.27 ≈ 21.2 up, over the plaque's
            // upper left.
            bg.anchoredPosition = new Vector2(iconBarX + 16f * s, plaqueH * 0.27f);
            var bi = badgeGo.GetComponent<Image>();
            bi.sprite = UISkin.RoundedFrame(12, 2);
            bi.type = Image.Type.Sliced;
            bi.color = new Color(0.95f, 0.18f, 0.34f, 1f);
            // With raycasts off, taps on the badge fall through to the plaque beneath it.
            bi.raycastTarget = false;
            var count = UIKit.Label(badgeGo.transform, "", Mathf.RoundToInt(15f * s), Color.white, TextAnchor.MiddleCenter);
            UIKit.Stretch(count.rectTransform);
            count.font = UIKit.FontBold;
            count.raycastTarget = false;
            // Both are stored so other code can set the count and show the badge; it starts
            // hidden.
            _newsBadgeGo = badgeGo;
            _newsBadgeText = count;
            badgeGo.SetActive(false);

            // Both labels start 0.11 of the plaque width past iconBarX and, with a left pivot,
            // extend rightwards from there.
            float textX = iconBarX + 0.11f * plaqueW;
            var newsLabel = UIKit.Label(bar, "NEWS", Mathf.RoundToInt(17f * s), new Color(0.97f, 0.96f, 0.92f), TextAnchor.MiddleLeft);
            newsLabel.font = UIKit.FontBold;
            newsLabel.raycastTarget = false;
            var nlrt = newsLabel.rectTransform;
            nlrt.anchorMin = nlrt.anchorMax = new Vector2(0.5f, 0.5f); nlrt.pivot = new Vector2(0, 0.5f);
            nlrt.sizeDelta = new Vector2(plaqueW * 0.6f, 26f * s);
            nlrt.anchoredPosition = new Vector2(textX, 12f * s);
            var newsSub = UIKit.Label(bar, "TAP TO VIEW", Mathf.RoundToInt(12f * s), new Color(0.72f, 0.76f, 0.84f), TextAnchor.MiddleLeft);
            newsSub.raycastTarget = false;
            var nsrt = newsSub.rectTransform;
            nsrt.anchorMin = nsrt.anchorMax = new Vector2(0.5f, 0.5f); nsrt.pivot = new Vector2(0, 0.5f);
            nsrt.sizeDelta = new Vector2(plaqueW * 0.6f, 22f * s);
            nsrt.anchoredPosition = new Vector2(textX, -12f * s);
            // Only the subtitle is kept in a field; the NEWS title stays fixed.
            _newsSub = newsSub;
        }

        /// One bottom-nav section = icon + title + subtitle (+ optional red badge / progress bar).
        Text BottomSection(RectTransform bar, float iconX, float rightX, string title, string subtitle,
                                   Color accent, string badge, float progress01, Action onClick)
        {
            float s = 1.4f;
            float iconSide = 44f * s;
            float iconRight = iconX + iconSide;
            // availW never drops below 48, so labels and the progress track keep a usable width
            // when rightX is close to the icon. Example: iconX 0, rightX 80 gives iconRight 61.6
            // and a raw 18.4, raised to 48.
            float availW = Mathf.Max(48f, rightX - iconRight);
            float plaqueLeft = iconX - 24f * s;      // plaque bleeds slightly past the icon square
            float plaqueRight = rightX;
            // The pod is centered between its edges. Example: iconX 100, rightX 300 gives left
            // 66.4, width 233.6, center 183.2.
            float plaqueMidX = (plaqueLeft + plaqueRight) * 0.5f;
            float plaqueW = plaqueRight - plaqueLeft;

            var rail = new GameObject("Pod_" + title.Replace(" ", ""), typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = (RectTransform)rail.transform; rt.SetParent(bar, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // The pod height is a fixed 109.2 and is not scaled by s.
            rt.sizeDelta = new Vector2(plaqueW, 109.2f);
            rt.anchoredPosition = new Vector2(plaqueMidX, 1f);
            var plate = rail.GetComponent<Image>();
            // The plate is fully transparent but is still an Image, so the whole pod area receives
            // taps and serves as the button's target graphic.
            plate.color = new Color(1f, 1f, 1f, 0f);
            var btn = rail.GetComponent<Button>();
            btn.targetGraphic = plate;
            var cols = btn.colors;
            cols.normalColor = new Color(1f, 1f, 1f, 0f);
            cols.highlightedColor = new Color(1f, 1f, 1f, 0.06f);
            cols.pressedColor = new Color(1f, 1f, 1f, 0.13f);
            cols.selectedColor = new Color(1f, 1f, 1f, 0f);
            cols.fadeDuration = 0.08f;
            btn.colors = cols;
            // With a null onClick the pod is still built and clickable but does nothing.
            if (onClick != null) btn.onClick.AddListener(() => onClick());

            // A negative progress01 means no progress bar. With a bar, the title sits at 26.6 and
            // the subtitle at -4.2, leaving room for the track at -30.8; without one they sit at
            // ±16.8.
            bool hasProg = progress01 >= 0f;
            float titleDy = (hasProg ? 19f : 12f) * s;
            float subDy = (hasProg ? -3f : -12f) * s;

            var titleLabel = UIKit.Label(bar, title, Mathf.RoundToInt(17f * s), new Color(0.97f, 0.96f, 0.92f), TextAnchor.MiddleLeft);
            titleLabel.font = UIKit.FontBold;
            titleLabel.raycastTarget = false;
            // Best fit shrinks long titles down to size 9 so they fit in availW instead of
            // overflowing.
            titleLabel.resizeTextForBestFit = true;
            titleLabel.resizeTextMinSize = 9;
            titleLabel.resizeTextMaxSize = Mathf.RoundToInt(17f * s);
            var trt = titleLabel.rectTransform;
            trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 0.5f); trt.pivot = new Vector2(0, 0.5f);
            trt.sizeDelta = new Vector2(availW, 26f * s);
            trt.anchoredPosition = new Vector2(iconRight, titleDy);

            // The subtitle uses the accent color, and it is the label this method returns so the
            // caller can change its text later.
            var subLabel = UIKit.Label(bar, subtitle, Mathf.RoundToInt(13f * s), accent, TextAnchor.MiddleLeft);
            subLabel.raycastTarget = false;
            subLabel.resizeTextForBestFit = true;
            subLabel.resizeTextMinSize = 8;
            subLabel.resizeTextMaxSize = Mathf.RoundToInt(13f * s);
            var ert = subLabel.rectTransform;
            ert.anchorMin = ert.anchorMax = new Vector2(0.5f, 0.5f); ert.pivot = new Vector2(0, 0.5f);
            ert.sizeDelta = new Vector2(availW, 22f * s);
            ert.anchoredPosition = new Vector2(iconRight, subDy);

            if (hasProg)
            {
                float trackW = availW;
                var track = new GameObject("Track", typeof(RectTransform), typeof(Image));
                var trackRt = (RectTransform)track.transform; trackRt.SetParent(bar, false);
                trackRt.anchorMin = trackRt.anchorMax = new Vector2(0.5f, 0.5f); trackRt.pivot = new Vector2(0, 0.5f);
                trackRt.sizeDelta = new Vector2(trackW, 6f * s);
                trackRt.anchoredPosition = new Vector2(iconRight, -22f * s);
                var ti = track.GetComponent<Image>();
                ti.sprite = UISkin.RoundedFrame(3, 1); ti.type = Image.Type.Sliced;
                ti.color = new Color(1f, 1f, 1f, 0.14f);
                ti.raycastTarget = false;

                var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                var frt = (RectTransform)fill.transform; frt.SetParent(trackRt, false);
                // The fill's width comes from anchorMax.x set to the clamped progress with zero
                // offsets, so 0.5 fills half the track and values above 1 fill all of it.
                frt.anchorMin = new Vector2(0, 0); frt.anchorMax = new Vector2(Mathf.Clamp01(progress01), 1);
                frt.offsetMin = frt.offsetMax = Vector2.zero;
                var fi = fill.GetComponent<Image>();
                fi.sprite = UISkin.RoundedFrame(3, 1); fi.type = Image.Type.Sliced;
                fi.color = accent;
                fi.raycastTarget = false;
                // Only the most recent progress fill is kept; a later call that adds a bar
                // overwrites this reference.
                _lastProgFill = frt;
            }

            // A null or empty badge string adds no badge object.
            if (!string.IsNullOrEmpty(badge))
            {
                float bsz = 24f * s;
                var badgeGo = new GameObject("Badge", typeof(RectTransform), typeof(Image));
                var br = (RectTransform)badgeGo.transform; br.SetParent(bar, false);
                br.pivot = br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
                br.sizeDelta = new Vector2(bsz, bsz);
                // The badge sits over the icon's upper corner, 23.8 right of iconX and 26.6 up.
                br.anchoredPosition = new Vector2(iconX + 17f * s, 19f * s);
                var bi = badgeGo.GetComponent<Image>();
                bi.sprite = UISkin.RoundedFrame(12, 2);
                bi.type = Image.Type.Sliced;
                bi.color = new Color(0.95f, 0.18f, 0.34f, 1f);
                bi.raycastTarget = false;
                var bt = UIKit.Label(badgeGo.transform, badge, Mathf.RoundToInt(15f * s), Color.white, TextAnchor.MiddleCenter);
                UIKit.Stretch(bt.rectTransform);
                bt.font = UIKit.FontBold;
                bt.raycastTarget = false;
            }

            return subLabel;
        }

        // ---------------------------------------------------------------
        // LOADING INDICATOR
        // ---------------------------------------------------------------

        /// <summary>Shows a spinner on the panel, replacing any prior one; after 12s it turns
        /// into an error message with a retry button.</summary>
        void ShowLoading(Transform panel, Action retry)
        {
            // Hiding first stops the previous timeout and destroys the old indicator, so only one
            // indicator exists and an earlier timer cannot turn a newer spinner into an error.
            HideLoading();
            _loadingGo = new GameObject("Loading", typeof(RectTransform));
            var rt = (RectTransform)_loadingGo.transform; rt.SetParent(panel, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(320f, 150f);
            // The layout group stacks the spinner, and later the error text and retry button,
            // centered vertically. Widths are forced to fill the indicator, while heights keep
            // their preferred size.
            var vlg = _loadingGo.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 12f; vlg.childAlignment = TextAnchor.MiddleCenter;
            vlg.childControlWidth = vlg.childControlHeight = true; vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            UIKit.Spinner(rt, 44f);
            // The coroutine handle is stored so HideLoading can cancel the timeout.
            _loadingCo = StartCoroutine(LoadingTimeout(retry));
        }

        void HideLoading()
        {
            // Both fields are reset to null, so repeated calls do nothing and ShowLoading can call
            // this unconditionally.
            if (_loadingCo != null) { StopCoroutine(_loadingCo); _loadingCo = null; }
            if (_loadingGo != null) { Destroy(_loadingGo); _loadingGo = null; }
        }

        IEnumerator LoadingTimeout(Action retry)
        {
            // WaitForSeconds runs on scaled time, so a zero Time.timeScale stalls this timeout.
            yield return new WaitForSeconds(12f);
            // Still loading after 12s — replace indicator with error + retry
            if (_loadingGo == null) yield break;
            var t = _loadingGo.transform;
            // The loop removes the spinner and any other children, leaving the layout group to
            // arrange the label and button added next.
            for (int i = t.childCount - 1; i >= 0; i--) Destroy(t.GetChild(i).gameObject);
            UIKit.Label(t, "couldn't load — check your connection", 20, new Color(0.95f, 0.70f, 0.60f), TextAnchor.MiddleCenter);
            // Tapping RETRY does not remove the error itself; it only runs the callback, which is
            // skipped when retry is null.
            UIKit.Button(t, "RETRY", () => { AudioKit.Click(); retry?.Invoke(); }, 48);
        }

        /// <summary>Floating toast at the bottom-nav rail; hides itself after 1.6s.</summary>
        void BottomToast(string msg)
        {
            // The click sound plays even when no toast label exists.
            AudioKit.Click();
            if (_bbToast == null) return;
            _bbToast.text = msg;
            // The label's parent object is what gets shown and hidden, so the toast's container
            // toggles along with its text.
            var go = _bbToast.transform.parent.gameObject;
            go.SetActive(true);
            // Any pending hide is cancelled, so a second toast within 1.6s replaces the text and
            // gets the full 1.6s again.
            if (_bbToastCo != null) StopCoroutine(_bbToastCo);
            _bbToastCo = StartCoroutine(HideToastSoon(go));
        }

        IEnumerator HideToastSoon(GameObject go)
        {
            yield return new WaitForSeconds(1.6f);
            // The null check covers the toast object being destroyed during the wait.
            if (go != null) go.SetActive(false);
            // The handle is cleared so a later BottomToast does not try to stop a finished
            // coroutine.
            _bbToastCo = null;
        }
    }
}
