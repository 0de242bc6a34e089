/*
 * Builds Unity uGUI element trees entirely from code. Each factory creates GameObjects with
 * RectTransforms, parents them with SetParent(parent, false), configures layout, sprites and
 * colors, and returns the handle the caller works with afterwards. Colors and sprites come from
 * UISkin, and fonts from lazily cached Resources loads. Every button-like factory plays
 * AudioKit.Click before invoking the caller's action. Elements render only under a Canvas
 * ancestor, so callers start from CreateCanvas (optionally with SafeRoot) and nest panels, columns
 * and controls beneath it. Some factories pair with later setters that reach the same objects: Bar
 * with SetBar through the returned fill, Tab with SetTabSelected through child names, and MakeTile
 * with the Tile setters through stored references.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    /// <summary>
    /// Runtime UI builder using Unity's built-in UI (no prefabs/TMP resources
    /// needed — everything builds from code). Visual language: deep navy field,
    /// amber primary, cream text.
    /// </summary>
    public static class UIKit
    {
        /// <summary>
        /// Color is a struct, so these fields hold the UISkin values as read once when UIKit's
        /// static fields initialize.
        /// </summary>
        public static readonly Color Bg    = UISkin.Bg0;
        public static readonly Color Panel = UISkin.Panel;
        public static readonly Color Accent = UISkin.Primary;
        /// <summary>
        /// Dark fill shared by inputs, slider tracks, bar backgrounds and tile backings; Tile also
        /// uses it as its undimmed base color.
        /// </summary>
        public static readonly Color Field  = new Color(0.09f, 0.09f, 0.13f, 1f);

        /// <summary>
        /// Font caches stay null until first access and are filled by the property getters below.
        /// </summary>
        static Font _font;
        static Font _fontBold;
        /// <summary>Teko medium, falling back to the built-in runtime font.</summary>
        public static Font Font => _font != null ? _font : _font = Resources.Load<Font>("Fonts/Teko-Medium") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        /// <summary>
        /// Falls back to Font, which may itself be the built-in face, so bold text always gets a
        /// usable font even when the bold asset is absent.
        /// </summary>
        public static Font FontBold => _fontBold != null ? _fontBold : _fontBold = Resources.Load<Font>("Fonts/Teko-Bold") ?? Font;

        /// <summary>Headings read heavier in the bold face.</summary>
        public static Text Bold(Text t)
        {
            // Weight comes from the bold face itself, so fontStyle is reset to Normal rather than
            // layering synthetic bold on top; a null Text passes straight through.
            if (t != null) { t.font = FontBold; t.fontStyle = FontStyle.Normal; }
            return t;
        }

        /// <summary>Amber ring spinner that rotates itself — a "working" indicator.</summary>
        public static GameObject Spinner(Transform parent, float size = 40f)
        {
            // The outer object is what layouts see: a fixed square plus a LayoutElement
            // preferredHeight, so a vertical layout group reserves a row of the spinner's size.
            var go = new GameObject("Spinner", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(size, size);
            var le = go.AddComponent<LayoutElement>(); le.preferredHeight = size;

            // The ring is a separate child carrying UISpinner, so whatever UISpinner does to its
            // own transform never disturbs the holder that a layout group positions.
            var ring = new GameObject("Ring", typeof(RectTransform), typeof(Image), typeof(UISpinner));
            var rrt = (RectTransform)ring.transform;
            rrt.SetParent(go.transform, false);
            // Center anchors and pivot keep the ring in the middle of the holder whatever size the
            // layout gives the holder.
            rrt.pivot = rrt.anchorMin = rrt.anchorMax = new Vector2(0.5f, 0.5f);
            rrt.sizeDelta = new Vector2(size, size);
            var img = ring.GetComponent<Image>();
            img.sprite = UISkin.SpinnerRing();
            img.color = Accent;
            // The ring ignores raycasts so it never swallows clicks meant for controls beneath it.
            img.raycastTarget = false;
            return go;
        }

        /// <summary>Builds a fresh canvas + event system. Full-screen panels everywhere.</summary>
        public static Canvas CreateCanvas(string name)
        {
            var go = new GameObject(name);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay draws on top of the scene; sorting order 100 places it above
            // overlay canvases with a lower order.
            canvas.sortingOrder = 100;
            canvas.pixelPerfect = true;
            var scaler = go.AddComponent<CanvasScaler>();
            // Scales the UI against a 1920x1080 reference and blends width and height equally. For
            // example, 3840x2160 scales by 2, and 1920x1200 scales by about sqrt(1 * 1.111) ≈
            // 1.054.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            // Without a GraphicRaycaster, graphics on this canvas would receive no pointer events.
            go.AddComponent<GraphicRaycaster>();
            // Only creates an EventSystem when the scene has none, so repeated canvases share one.
            // Its input module comes from the Input System package, which the project therefore
            // needs.
            if (UnityEngine.Object.FindAnyObjectByType<EventSystem>() == null)
            {
                var es = new GameObject("EventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            }
            return canvas;
        }

        // nothing below is covered on phones with a display cutout
        public static RectTransform SafeRoot(Transform canvas)
        {
            // Stretch gives the root the full canvas rect as its starting point, and the
            // SafeAreaFitter on the same object is left to adjust it.
            var go = new GameObject("SafeRoot", typeof(RectTransform), typeof(SafeAreaFitter));
            var rt = (RectTransform)go.transform;
            rt.SetParent(canvas, false);
            Stretch(rt);
            return rt;
        }

        /// <summary>
        /// A stretched, solid-colored Image; Images are raycast targets by default, so the panel
        /// also blocks clicks to whatever lies behind it.
        /// </summary>
        public static RectTransform FullPanel(Transform parent, string name, Color bg)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            Stretch(rt);
            go.GetComponent<Image>().color = bg;
            return rt;
        }

        /// <summary>Centered vertical column; width in px, height grows with content.</summary>
        public static RectTransform Column(Transform parent, float width, float spacing = 16f)
        {
            // The height starts at 0 and the ContentSizeFitter sets it to the layout group's
            // preferred height, so the column grows as children are added. For example, three
            // children with preferred height 40 and spacing 16 give 3*40 + 2*16 = 152.
            var go = new GameObject("Column", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, 0);
            var v = go.AddComponent<VerticalLayoutGroup>();
            v.spacing = spacing;
            v.childAlignment = TextAnchor.MiddleCenter;
            // Controlling child height makes the group read each child's preferred height, which
            // is why Label, Button, Input, Bar and Slider each add a LayoutElement.
            v.childControlWidth = v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return rt;
        }

        /// <summary>
        /// Full-screen panel: the backdrop artwork covering the whole screen with a
        /// dark scrim on top, so text and cards stay readable against the art.
        /// </summary>
        public static RectTransform ScreenPanel(Transform parent, string name)
        {
            // Draw order follows sibling order: the panel's base color first, then the backdrop
            // art, then the scrim. Content the caller adds later lands after the scrim and draws
            // over it.
            var panel = FullPanel(parent, name, UISkin.Bg0);
            Backdrop(panel);
            var scrim = new GameObject("Scrim", typeof(RectTransform), typeof(Image));
            var srt = (RectTransform)scrim.transform;
            srt.SetParent(panel, false);
            Stretch(srt);
            var im = scrim.GetComponent<Image>();
            // At 0.9 alpha the scrim leaves the art only faintly visible.
            im.color = new Color(0.03f, 0.02f, 0.06f, 0.9f);

            // The scrim ignores raycasts; the panel's own Image from FullPanel still blocks clicks
            // behind the screen.
            im.raycastTarget = false;
            return panel;
        }

        /// <summary>Rounded card behind a block of content, laid on top of the
        /// backdrop.</summary>
        public static RectTransform Card(Transform parent, float width, float spacing = 14f)
        {
            // Same centered, self-fitting vertical layout as Column, but with padding and a framed
            // background.
            var go = new GameObject("Card", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, 0);
            var v = go.AddComponent<VerticalLayoutGroup>();
            v.spacing = spacing;
            v.childAlignment = TextAnchor.MiddleCenter;
            v.childControlWidth = v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            // The padding shrinks the room available to children. For example, a 600 px card
            // leaves 600 - 72 = 528 px for each row, and its height is the rows plus 60 px.
            v.padding = new RectOffset(36, 36, 30, 30);
            go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // the frame sits behind the content and stays out of the layout
            var bg = Frame(go.transform, UISkin.Panel);
            bg.transform.SetAsFirstSibling();
            // Because the layout group ignores it, the frame keeps the full-card stretch that
            // Frame gave it, so it also covers the padding.
            bg.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            return rt;
        }

        /// <summary>Frame behind a block of content, inset past its edges, so the
        /// words have somewhere to sit over busy artwork. Returns the frame, which
        /// also works as a highlight target.</summary>
        public static Image PanelBehind(RectTransform content, Color tint,
            float padX = 22f, float padY = 14f)
        {
            // Starts stretched over the content and is then pushed outward by the pads. For
            // example, 400x60 content with the defaults gets a 444x88 frame.
            var frame = Frame(content, tint);
            frame.transform.SetAsFirstSibling();
            // ignoreLayout matters when the content has its own layout group; otherwise the group
            // would treat the frame as one more row.
            frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var prt = frame.rectTransform;
            prt.offsetMin = new Vector2(-padX, -padY);
            prt.offsetMax = new Vector2(padX, padY);
            // The frame ignores raycasts so clicks reach the content it sits behind.
            frame.raycastTarget = false;
            return frame;
        }

        public static Text Label(Transform parent, string text, int size, Color color,
            TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            // Text wraps horizontally and may overflow vertically, so long strings spill past the
            // rect instead of being cut off.
            var go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // This LayoutElement overrides Text's own preferred height, so a layout reserves
            // exactly size + 12 (28 gives 40) even when wrapped text needs more lines.
            go.AddComponent<LayoutElement>().preferredHeight = size + 12;
            return t;
        }

        /// <summary>
        /// A null result counts as missing tab art, and both Tab and SetTabSelected fall back to a
        /// tinted rounded frame.
        /// </summary>
        static Sprite TabSprite(bool selected) => UISkin.TabPill(selected);

        /// <summary>Rounded button with a color-tint transition and a bold label.</summary>
        public static Button Button(Transform parent, string text, Action onClick, int height = 60)
        {
            // The sprite is white, so the ColorBlock tints below show as given; Unity multiplies
            // the graphic color by the active state color.
            var go = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            bg.sprite = UISkin.RoundedFrame(22, 3);
            bg.type = Image.Type.Sliced;
            bg.color = Color.white;
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;
            var colors = btn.colors;
            colors.normalColor = UISkin.Panel;
            colors.highlightedColor = UISkin.PanelHi;
            colors.pressedColor = UISkin.Primary;
            colors.selectedColor = UISkin.Panel;
            colors.fadeDuration = 0.08f;
            btn.colors = colors;
            // The click sound plays first, then the caller's action; a null onClick still plays
            // the sound.
            btn.onClick.AddListener(() => { AudioKit.Click(); onClick?.Invoke(); });
            go.AddComponent<LayoutElement>().preferredHeight = height;
            // The label's own LayoutElement does nothing here because the button has no layout
            // group; Stretch makes it cover the whole button instead.
            var lbl = Label(go.transform, text, 28, new Color(0.96f, 0.94f, 0.88f));
            lbl.font = FontBold;
            // Keeps raycasts on the button's Image, so the whole surface, text included, triggers
            // the click.
            lbl.raycastTarget = false;
            Stretch((RectTransform)lbl.transform);
            return btn;
        }

        /// <summary>Theme-matching single-line input.</summary>
        public static InputField Input(Transform parent, string value, int height = 50,
            string placeholder = null)
        {
            var go = new GameObject("Input", typeof(RectTransform), typeof(Image), typeof(InputField));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            bg.sprite = UISkin.RoundedFrame(22, 3);
            bg.type = Image.Type.Sliced;
            bg.color = Field;
            go.AddComponent<LayoutElement>().preferredHeight = height;
            var text = Label(go.transform, value, 26, Color.white, TextAnchor.MiddleLeft);
            var rt = (RectTransform)text.transform;
            Stretch(rt);
            // A 12 px left inset keeps the typed text off the rounded edge; the placeholder below
            // uses the same inset so the two line up.
            rt.offsetMin = new Vector2(12, 0);
            var input = go.GetComponent<InputField>();
            // The label created with the starting value serves as the InputField's display.
            // Assigning input.text keeps the field's own stored value in step with it.
            input.textComponent = text;
            input.text = value;
            // A placeholder is built only for a non-empty string; the InputField shows it while
            // the text is empty.
            if (!string.IsNullOrEmpty(placeholder))
            {
                var ph = Label(go.transform, placeholder, 22, new Color(0.62f, 0.64f, 0.70f, 0.85f), TextAnchor.MiddleLeft);
                ph.fontStyle = FontStyle.Italic;
                ph.raycastTarget = false;
                var prt = (RectTransform)ph.transform;
                Stretch(prt);
                prt.offsetMin = new Vector2(12, 0);
                input.placeholder = ph;
            }
            return input;
        }

        public static Slider Slider(Transform parent, float value, float min, float max,
            int height = 34)
        {
            var go = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>().preferredHeight = height;

            var background = new GameObject("BG", typeof(RectTransform), typeof(Image));
            background.transform.SetParent(go.transform, false);
            Stretch((RectTransform)background.transform);
            var bgImg = background.GetComponent<Image>();
            bgImg.sprite = UISkin.RoundedFrame(22, 3);
            bgImg.type = Image.Type.Sliced;
            bgImg.color = Field;

            // Fill Area and Handle Slide Area are stretched across the whole control, so the fill
            // and handle can travel the full track width.
            var fillArea = new GameObject("Fill Area", typeof(RectTransform));
            fillArea.transform.SetParent(go.transform, false);
            Stretch((RectTransform)fillArea.transform);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(fillArea.transform, false);
            var frt = (RectTransform)fill.transform;
            Stretch(frt);
            fill.GetComponent<Image>().color = new Color(0.30f, 0.70f, 0.45f);

            var slideArea = new GameObject("Handle Slide Area", typeof(RectTransform));
            slideArea.transform.SetParent(go.transform, false);
            Stretch((RectTransform)slideArea.transform);
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(slideArea.transform, false);
            var hrt = (RectTransform)handle.transform;
            // The handle is 22 px wide; the Slider moves it along x through its anchors as the
            // value changes.
            hrt.sizeDelta = new Vector2(22, 0);
            handle.GetComponent<Image>().color = Color.white;

            var slider = go.GetComponent<Slider>();
            slider.fillRect = frt;
            slider.handleRect = hrt;
            slider.targetGraphic = handle.GetComponent<Image>();
            // Min and max are set before value because the value setter clamps to the current
            // range. Setting value 7 first against the default 0–1 range would store 1.
            slider.minValue = min;
            slider.maxValue = max;
            slider.value = value;
            return slider;
        }

        /// <summary>Slim progress bar. The fill is a child whose anchorMax.x is
        /// driven 0-1 by <see cref="SetBar"/> to show level.</summary>
        public static Image Bar(Transform parent, Color fillColor, int height = 28)
        {
            // Returns the fill Image rather than the bar, since that is what SetBar needs; keep it
            // for later updates.
            var go = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            bg.sprite = UISkin.RoundedFrame(22, 3);
            bg.type = Image.Type.Sliced;
            bg.color = Field;
            go.AddComponent<LayoutElement>().preferredHeight = height;

            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(go.transform, false);
            var frt = (RectTransform)fill.transform;
            // With zero offsets, the fill's width is anchorMax.x times the bar width. For example,
            // a 400 px bar at level 0.25 shows 100 px of fill.
            frt.anchorMin = Vector2.zero;
            frt.anchorMax = new Vector2(0f, 1f);   // x: 0 empty -> 1 full
            frt.pivot = new Vector2(0f, 0.5f);
            frt.offsetMin = Vector2.zero;
            frt.offsetMax = Vector2.zero;
            fill.GetComponent<Image>().color = fillColor;
            return fill.GetComponent<Image>();
        }

        public static void SetBar(Image fill, float level)
        {
            // The level is clamped to 0–1, so 1.5 draws a full bar and -0.2 an empty one; a null
            // fill is ignored.
            if (fill != null) fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(level), 1f);
        }

        public static void Stretch(RectTransform rt)
        {
            // Fills the parent exactly; several callers then adjust offsetMin/offsetMax afterwards
            // to inset or extend the rect.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>A scrolling viewport: transparent backing + a mask, with the
        /// content fitted to its own preferred height. Callers attach their own
        /// layout group (vertical list or grid) to fill it.</summary>
        static ScrollRect BuildScroll(Transform parent, out RectTransform content)
        {
            var frame = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            var frt = (RectTransform)frame.transform;
            frt.SetParent(parent, false);
            Stretch(frt);
            // nearly transparent but still a raycast target, so the backdrop reads through
            frame.GetComponent<Image>().color = new Color(0, 0, 0, 0.004f);

            // The ScrollRect is returned but the public wrappers keep only the content, so its
            // settings here are final.
            var scroll = frame.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the content at its edges with no elastic overshoot;
            // sensitivity scales mouse-wheel steps.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            // RectMask2D clips children to the viewport rect, so rows scrolled out of view are
            // hidden.
            var view = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            var vrt = (RectTransform)view.transform;
            vrt.SetParent(frame.transform, false);
            Stretch(vrt);
            scroll.viewport = vrt;

            var contentGo = new GameObject("Content", typeof(RectTransform));
            content = (RectTransform)contentGo.transform;
            content.SetParent(vrt, false);
            // The content is pinned to the top edge and stretched horizontally with a top pivot,
            // so added height extends downward and scrolling starts at the top.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            // The fitter sizes the content to its layout group's preferred height. With no layout
            // group attached, that height is 0 and nothing scrolls, hence the attached group in
            // ScrollColumn and ScrollGrid.
            contentGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = content;
            return scroll;
        }

        /// <summary>Vertical scrolling content list.</summary>
        public static RectTransform ScrollColumn(Transform parent, float spacing = 10f, int padding = 12)
        {
            // Only the content is kept; the caller adds rows to it and the wrapper's layout group
            // stacks them.
            BuildScroll(parent, out var content);
            var v = content.gameObject.AddComponent<VerticalLayoutGroup>();
            v.spacing = spacing;
            v.padding = new RectOffset(padding, padding, padding, padding);
            v.childControlWidth = v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            // Upper-center alignment stacks rows from the top of the content instead of centering
            // them vertically.
            v.childAlignment = TextAnchor.UpperCenter;
            return content;
        }

        /// <summary>Horizontal scrolling strip. The caller creates the children and
        /// positions them manually; no layout group is attached.</summary>
        public static RectTransform ScrollRow(Transform parent)
        {
            // The same frame, viewport and mask as BuildScroll, but scrolling horizontally and
            // with content sized by the caller.
            var frame = new GameObject("ScrollRow", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            var frt = (RectTransform)frame.transform;
            frt.SetParent(parent, false);
            Stretch(frt);
            frame.GetComponent<Image>().color = new Color(0, 0, 0, 0.004f);

            var scroll = frame.GetComponent<ScrollRect>();
            scroll.horizontal = true;
            scroll.vertical = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            var view = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            var vrt = (RectTransform)view.transform;
            vrt.SetParent(frame.transform, false);
            Stretch(vrt);
            scroll.viewport = vrt;

            // fixed width (px), set by the caller once it knows how much content it has
            var contentGo = new GameObject("Content", typeof(RectTransform));
            var content = (RectTransform)contentGo.transform;
            content.SetParent(vrt, false);
            // The content is pinned to the left edge at full viewport height, and its width stays
            // 0 until the caller sets sizeDelta.x. Travel equals content minus viewport width; for
            // example, 1600 px of content in a 1000 px viewport scrolls 600 px.
            content.anchorMin = new Vector2(0f, 0f);
            content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 0.5f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 0f);
            scroll.content = content;
            return content;
        }

        public static RectTransform ScrollGrid(Transform parent, Vector2 cell, Vector2 spacing, int padding = 12)
        {
            BuildScroll(parent, out var content);
            // The grid packs cells left to right; the column count comes from the content width,
            // which is stretched to the viewport, minus padding. For example, 1000 px width with
            // padding 12 leaves 976 px. With 200 px cells and 16 spacing, 4 columns fit (848 px)
            // and 5 do not (1064 px).
            var g = content.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = cell;
            g.spacing = spacing;
            g.padding = new RectOffset(padding, padding, padding, padding);
            // Upper-center alignment centers the block of columns horizontally and starts rows at
            // the top.
            g.childAlignment = TextAnchor.UpperCenter;
            return content;
        }

        /// <summary>Non-scrolling grid with fixed cell size and spacing that grows
        /// vertically to fit its rows.</summary>
        public static RectTransform GridSection(Transform parent, Vector2 cell, Vector2 spacing)
        {
            // No size is set here: the width comes from a parent layout or the caller, and the
            // fitter derives the height from the rows. For example, 520 px width with 120 px cells
            // and 10 spacing fits 4 columns, so 10 items make 3 rows and a height of 3*120 + 2*10
            // = 380.
            var go = new GameObject("GridSection", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            var grid = go.AddComponent<GridLayoutGroup>();
            grid.cellSize = cell;
            grid.spacing = spacing;
            grid.childAlignment = TextAnchor.UpperLeft;
            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            return rt;
        }

        public static Text SectionHeader(Transform parent, string text)
        {
            // Built as a left-aligned accent label; its reserved height is then raised from 26 +
            // 12 = 38 to 40.
            var t = Label(parent, text, 26, Accent, TextAnchor.MiddleLeft);
            t.font = FontBold;
            t.GetComponent<LayoutElement>().preferredHeight = 40;
            return t;
        }

        /// <summary>Square tile for rewards and galleries. Art or a live render sits
        /// inside a backing that tints to show state.</summary>
        public sealed class Tile
        {
            /// <summary>
            /// Handles to the parts MakeTile builds. Every setter null-checks its target, so a Tile
            /// with some parts unset is tolerated; Key is never set by MakeTile and is left to the
            /// caller.
            /// </summary>
            public GameObject Go;
            public Image Bg;           // state tint (dim/selected)
            public Image Art;
            public RawImage Render3D;  // render target, shown instead of Art
            public Text Name;
            public Text Count;
            public Button Button;
            public string Key;

            public void SetArt(Texture2D tex, Color fallback)
            {
                if (Art == null) return;
                if (tex != null)
                {
                    // Each call creates a new sprite over the whole texture with a centered pivot,
                    // and white color shows it untinted. A null texture clears the sprite and
                    // shows the flat fallback color instead.
                    Art.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    Art.color = Color.white;
                }
                else
                {
                    Art.sprite = null;
                    Art.color = fallback;
                }
            }

            /// <summary>Live render shown over the art, hidden when null.</summary>
            public void SetRenderTexture(RenderTexture rt)
            {
                // Assigning null both clears the texture and hides the render object, so the art
                // beneath shows again.
                if (Render3D == null) return;
                Render3D.texture = rt;
                Render3D.gameObject.SetActive(rt != null);
            }

            public void SetLabel(string s)
            {
                if (Name != null) Name.text = s;
            }

            public void SetCount(int n)
            {
                if (Count != null)
                {
                    // Counts of 1 or less hide the badge; 3 shows "x3".
                    Count.gameObject.SetActive(n > 1);
                    Count.text = n > 1 ? "x" + n : "";
                }
            }

            public void SetDim(bool dim)
            {
                // The new base is stored always but applied only when the backing is not currently
                // Accent, so dimming a selected tile keeps its highlight until SetSelected(false)
                // reveals the new base.
                _base = dim ? new Color(0.09f, 0.10f, 0.12f) : UIKit.Field;
                if (Bg != null && Bg.color != UIKit.Accent) Bg.color = _base;
            }

            public void SetSelected(bool on)
            {
                // Toggles between the accent and the remembered base, so selection state never
                // overwrites the dim choice.
                if (Bg != null) Bg.color = on ? UIKit.Accent : _base;
            }

            /// <summary>
            /// Starts at Field, matching the backing color MakeTile gives the tile.
            /// </summary>
            Color _base = UIKit.Field;
        }
        public static Tile MakeTile(Transform parent, Action onClick)
        {
            // No size is set on the tile; a parent such as ScrollGrid or GridSection supplies it
            // through its cell size.
            var go = new GameObject("Tile", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            bg.color = Field;

            var art = new GameObject("Art", typeof(RectTransform), typeof(Image));
            var artRt = (RectTransform)art.transform;
            artRt.SetParent(go.transform, false);
            // Child rects are fractions of the tile. For example, a 200 px tile gives art 168 px
            // wide and 142 px tall, and preserveAspect fits the sprite inside that box.
            artRt.anchorMin = new Vector2(0.08f, 0.22f);
            artRt.anchorMax = new Vector2(0.92f, 0.93f);
            artRt.offsetMin = artRt.offsetMax = Vector2.zero;
            var artImg = art.GetComponent<Image>();
            // The art starts Field-colored with no sprite, so it blends into the backing until
            // SetArt runs.
            artImg.color = Field;
            artImg.preserveAspect = true;

            // Render target for a live render — stays hidden until a caller wires
            // one up, so normal tiles are untouched
            var render = new GameObject("Render3D", typeof(RectTransform), typeof(RawImage));
            var renderRt = (RectTransform)render.transform;
            renderRt.SetParent(go.transform, false);
            // The render area is slightly larger than the art box, so a live render can fill more
            // of the tile than flat art.
            renderRt.anchorMin = new Vector2(0.02f, 0.18f);
            renderRt.anchorMax = new Vector2(0.98f, 0.99f);
            renderRt.offsetMin = renderRt.offsetMax = Vector2.zero;
            var render3D = render.GetComponent<RawImage>();
            render3D.raycastTarget = false;
            render.SetActive(false);

            // The name occupies the bottom 20% band, under the art, which begins at 22%.
            var name = Label(go.transform, "", 17, Color.white, TextAnchor.LowerCenter);
            var nameRt = (RectTransform)name.transform;
            nameRt.anchorMin = new Vector2(0.02f, 0f);
            nameRt.anchorMax = new Vector2(0.98f, 0.2f);
            nameRt.offsetMin = nameRt.offsetMax = Vector2.zero;

            // The count sits in the top-right corner and stays hidden until SetCount receives more
            // than 1.
            var count = Label(go.transform, "", 18, new Color(1f, 0.92f, 0.5f), TextAnchor.UpperRight);
            var cRt = (RectTransform)count.transform;
            cRt.anchorMin = new Vector2(0.5f, 0.78f);
            cRt.anchorMax = new Vector2(0.97f, 0.99f);
            cRt.offsetMin = cRt.offsetMax = Vector2.zero;
            count.font = FontBold;
            count.gameObject.SetActive(false);

            var btn = go.GetComponent<Button>();
            btn.onClick.AddListener(() => { AudioKit.Click(); onClick?.Invoke(); });

            // This is the only place the handles are gathered; callers must keep the returned
            // Tile, since the GameObject itself does not hold it.
            return new Tile
            {
                Go = go, Bg = bg, Art = artImg, Render3D = render3D, Name = name, Count = count, Button = btn,
            };
        }

        /// <summary>Background for a screen-filling panel, kept behind the scrim and
        /// content. Uses the main background art when it's available, enveloping the
        /// parent at the art's own aspect, and falls back to the plain gradient
        /// otherwise. Raycast off — it's scenery.</summary>
        public static RectTransform Backdrop(Transform parent)
        {
            var go = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // The backdrop ignores raycasts, so clicks fall to the panel's Image rather than the
            // art.
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.type = Image.Type.Simple;
            var sprite = UISkin.LoadTexSprite("UI/mainbg", 0);
            if (sprite != null)
            {
                img.sprite = sprite;
                img.preserveAspect = false;
                // Center anchors plus EnvelopeParent size the rect to cover the parent at the
                // art's ratio. For example, 2:1 art on a 1920x1200 parent becomes 2400x1200,
                // overhanging by 240 px on each side.
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                // keep the art's own aspect; edges crop instead of squashing
                var fit = go.AddComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                fit.aspectRatio = sprite.rect.width / sprite.rect.height;
            }
            else
            {
                // Without the art, a stretched gradient between the two background tones fills the
                // panel instead.
                Stretch(rt);
                img.sprite = UISkin.Gradient(UISkin.Bg1, UISkin.Bg0);
            }
            return rt;
        }

        /// <summary>Soft radial light, blended in with a low alpha so it reads as a
        /// spotlight rather than a flat circle.</summary>
        public static Image Glow(Transform parent, Color color, Vector2 size, Vector2 anchoredPos, Vector2 anchor)
        {
            var go = new GameObject("Glow", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // Anchors and pivot share one point, so anchoredPos is an offset from that point. For
            // example, anchor (1,1) with pos (-100,-100) puts the glow's top-right corner 100 px
            // in from the parent's top-right.
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.sizeDelta = size;
            rt.anchoredPosition = anchoredPos;
            var img = go.GetComponent<Image>();
            img.sprite = UISkin.Glow();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Flat 9-sliced rounded card, tinted. Used behind text and inside
        /// buttons/pills so the corners stay crisp at any size.</summary>
        public static Image Frame(Transform parent, Color tint)
        {
            var go = new GameObject("Frame", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // Stretched over the parent. Sliced drawing keeps the rounded corners at their own
            // pixel size while the middle stretches.
            Stretch(rt);
            var img = go.GetComponent<Image>();
            img.sprite = UISkin.RoundedFrame(22, 3);
            img.type = Image.Type.Sliced;
            img.color = tint;
            return img;
        }

        /// <summary>Line-art icon, tinted. Fixed on-screen size (no layout group).</summary>
        public static Image Icon(Transform parent, string name, float size, Color color)
        {
            var go = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            // The size is fixed through sizeDelta with default center anchors; callers re-anchor
            // it as needed, as NavButton and Pill do.
            rt.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.sprite = UISkin.Icon(name);
            img.color = color;
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Big nav row: icon, title, subtitle. Primary ones use the accent
        /// colors, the rest the navy panel.</summary>
        public static Button NavButton(Transform parent, string iconName, string title,
            string subtitle, Action onClick, bool primary = false, int height = 84)
        {
            var go = new GameObject("NavButton", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            // One of two builds follows. With both nav frame sprites present, the button uses flat
            // frames and NavButtonFx; otherwise it uses a sliced rounded frame with a ColorBlock
            // tint.
            var bg = go.GetComponent<Image>();
            go.AddComponent<LayoutElement>().preferredHeight = height;
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;
            btn.onClick.AddListener(() => { AudioKit.Click(); onClick?.Invoke(); });

            // The whole button comes as flat PNGs: a normal frame on the button and
            // a hover frame on top whose fade is driven by NavButtonFx.
            var spriteNormal = UISkin.NavFrame(false);
            var spriteHover = UISkin.NavFrame(true);
            // Both sprites must load; a single missing frame sends the button to the fallback
            // below.
            if (spriteNormal != null && spriteHover != null)
            {
                bg.sprite = spriteNormal;
                bg.type = Image.Type.Simple;
                bg.preserveAspect = true;
                bg.color = Color.white;
                // The button's own tint transition is off so it does not fight the hover frame,
                // which starts fully transparent and is handed to NavButtonFx.
                btn.transition = Selectable.Transition.None;

                var hoverGo = new GameObject("HoverFrame", typeof(RectTransform), typeof(Image));
                var hoverRt = (RectTransform)hoverGo.transform;
                hoverRt.SetParent(go.transform, false);
                Stretch(hoverRt);
                var hoverImg = hoverGo.GetComponent<Image>();
                hoverImg.sprite = spriteHover;
                hoverImg.type = Image.Type.Simple;
                hoverImg.preserveAspect = true;
                hoverImg.raycastTarget = false;
                hoverImg.color = new Color(1, 1, 1, 0f);

                var normalClr = Color.white;
                var normalTitle = UISkin.Ink;
                var normalSub = new Color(0.90f, 0.92f, 0.96f);
                var hoverTitle = new Color(0.20f, 0.16f, 0.06f);

                // The icon is half the button height and centered at 22% of the width; for
                // example, an 84 px button gets a 42 px icon.
                var iconImg = Icon(go.transform, iconName, height * 0.5f, Color.white);
                var iconRt = iconImg.rectTransform;
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.22f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.anchoredPosition = Vector2.zero;
                iconImg.raycastTarget = false;

                bool hasSub = !string.IsNullOrEmpty(subtitle);
                // primaryTitle holds the title's starting color: UISkin.Ink for primary buttons
                // and white otherwise.
                var primaryTitle = primary ? normalTitle : normalClr;
                var titleLbl = Label(go.transform, title, 32, primaryTitle,
                    hasSub ? TextAnchor.LowerLeft : TextAnchor.MiddleLeft);
                titleLbl.raycastTarget = false;
                var tRt = (RectTransform)titleLbl.transform;
                // With a subtitle, the title fills 40–92% of the height and the subtitle 8–40%.
                // Without one, the title spans 8–92% and centers vertically.
                tRt.anchorMin = new Vector2(0.35f, hasSub ? 0.4f : 0.08f);
                tRt.anchorMax = new Vector2(0.97f, 0.92f);
                tRt.offsetMax = tRt.offsetMin = Vector2.zero;

                // the hover effect recolors title + subtitle, so it gets both text
                // graphics with their normal and hover colors
                var nfx = go.AddComponent<NavButtonFx>();
                // These three lists are matched by index: targets[i] takes normal[i] or hover[i].
                // Any new text graphic must be added to all three together.
                var nfxTargets = new System.Collections.Generic.List<Graphic> { titleLbl };
                var nfxNormal = new System.Collections.Generic.List<Color> { normalClr };
                var nfxHover = new System.Collections.Generic.List<Color> { normalTitle };

                if (hasSub)
                {
                    var subLbl = Label(go.transform, subtitle, 18,
                        primary ? hoverTitle : normalSub, TextAnchor.UpperLeft);
                    subLbl.raycastTarget = false;
                    var sRt = (RectTransform)subLbl.transform;
                    sRt.anchorMin = new Vector2(0.35f, 0.08f);
                    sRt.anchorMax = new Vector2(0.97f, 0.4f);
                    sRt.offsetMax = sRt.offsetMin = Vector2.zero;
                    nfxTargets.Add(subLbl);
                    nfxNormal.Add(normalSub);
                    nfxHover.Add(hoverTitle);
                }
                nfx.targets = nfxTargets.ToArray();
                nfx.normal = nfxNormal.ToArray();
                nfx.hover = nfxHover.ToArray();
                // Primary buttons are flagged to stay in their hover state, and the hover frame is
                // passed over so its fade can be driven.
                nfx.alwaysHover = primary;
                nfx.frame = hoverImg;

                return btn;
            }

            // fallback, if the PNGs are missing for some reason
            bg.sprite = UISkin.RoundedFrame(22, 3);
            bg.type = Image.Type.Sliced;
            bg.color = primary ? UISkin.Primary : UISkin.Panel;
            var colors = btn.colors;
            // The ColorBlock multiplies bg.color: normal dims it to 86%, highlight shows it fully,
            // and press drops it to 70%.
            colors.normalColor = new Color(0.86f, 0.86f, 0.86f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.70f, 0.70f, 0.70f);
            colors.selectedColor = colors.normalColor;
            colors.fadeDuration = 0.08f;
            btn.colors = colors;
            var titleColor = primary ? UISkin.Ink : Color.white;
            var subColor   = primary ? new Color(0.25f, 0.18f, 0.05f) : UISkin.TextDim;
            // The text's left inset scales with height, so an 84 px button starts its text about
            // 52 px in.
            float pad = height * 0.62f;
            var ic = Icon(go.transform, iconName, height * 0.46f, titleColor);
            var icRt = ic.rectTransform;
            icRt.pivot = new Vector2(0, 0.5f);
            icRt.anchorMin = icRt.anchorMax = new Vector2(0, 0.5f);
            icRt.anchoredPosition = new Vector2(26, 0);
            bool hasSub2 = !string.IsNullOrEmpty(subtitle);
            var t = Label(go.transform, title, 30, titleColor, hasSub2 ? TextAnchor.LowerLeft : TextAnchor.MiddleLeft);
            t.font = FontBold;
            var tr = (RectTransform)t.transform;
            // With a subtitle, the title takes the upper 58% and the subtitle the lower 42%.
            // Without one, the title spans the full height.
            tr.anchorMin = new Vector2(0, hasSub2 ? 0.42f : 0);
            tr.anchorMax = new Vector2(1, 1);
            tr.offsetMin = new Vector2(pad, 0);
            tr.offsetMax = new Vector2(-16, hasSub2 ? -8 : 0);
            if (hasSub2)
            {
                var s = Label(go.transform, subtitle, 18, subColor, TextAnchor.UpperLeft);
                var sr = (RectTransform)s.transform;
                sr.anchorMin = new Vector2(0, 0);
                sr.anchorMax = new Vector2(1, 0.42f);
                sr.offsetMin = new Vector2(pad, 6);
                sr.offsetMax = new Vector2(-16, 0);
            }
            return btn;
        }

        /// <summary>Pill tab for mode switches. The active tab gets an amber glow
        /// child that extends past the pill's own edge. <paramref name="height"/>
        /// defaults to the mode tabs' size; callers may pass a taller one.</summary>
        public static Button Tab(Transform parent, string text, Action onClick = null,
            float width = 156f, float height = 48f)
        {
            // The root has no Image; the Pill child is the target graphic. SetTabSelected finds
            // the Pill and Glow children by name, so those names must not change.
            var go = new GameObject("Tab", typeof(RectTransform), typeof(Button));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(width, height);
            var btn = go.GetComponent<Button>();
            // No built-in transition runs, so the tab's look changes only through SetTabSelected.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => { AudioKit.Click(); onClick?.Invoke(); });

            // glow behind the pill when selected
            var glowGo = new GameObject("Glow", typeof(RectTransform), typeof(Image));
            var gRt = (RectTransform)glowGo.transform;
            gRt.SetParent(go.transform, false);
            Stretch(gRt);
            // a few px past the pill so the glow rings it
            gRt.offsetMin = new Vector2(-18, -12);
            gRt.offsetMax = new Vector2(18, 12);
            var glowImg = glowGo.GetComponent<Image>();
            glowImg.sprite = UISkin.Glow();
            glowImg.color = new Color(1f, 0.8f, 0.24f, 0.55f);
            glowImg.raycastTarget = false;
            // Every tab starts unselected, with its glow hidden.
            glowGo.SetActive(false);

            var pillGo = new GameObject("Pill", typeof(RectTransform), typeof(Image));
            var pRt = (RectTransform)pillGo.transform;
            pRt.SetParent(go.transform, false);
            Stretch(pRt);
            var pill = pillGo.GetComponent<Image>();
            pill.type = Image.Type.Sliced;
            // The pill starts with the unselected sprite. When that sprite is null, the rounded
            // frame tinted with the panel color stands in.
            pill.sprite = TabSprite(false);
            if (pill.sprite == null)
            {
                // tab sprites missing — rounded frame fallback
                pill.sprite = UISkin.RoundedFrame(22, 3);
                pill.color = UISkin.Panel;
            }
            btn.targetGraphic = pill;

            // This Text is the tab's only Text, which is what lets SetTabSelected find it with
            // GetComponentInChildren.
            var label = Label(go.transform, text, 22, new Color(0.90f, 0.92f, 0.96f));
            label.font = FontBold;
            label.raycastTarget = false;
            Stretch((RectTransform)label.transform);
            return btn;
        }

        public static void SetTabSelected(Button tab, bool selected)
        {
            if (tab == null) return;
            var pillT = tab.transform.Find("Pill");
            var glow = tab.transform.Find("Glow");
            var label = tab.GetComponentInChildren<Text>();
            var pill = pillT != null ? pillT.GetComponent<Image>() : null;
            if (pill != null)
            {
                // one sprite per state; without sprites the pill is recolored instead
                var sprite = TabSprite(selected);
                // The sprite path resets the color to white so a state sprite shows untinted,
                // clearing any fallback tint. Without sprites, only the color changes.
                if (sprite != null)
                {
                    pill.sprite = sprite;
                    pill.color = Color.white;
                }
                else
                {
                    pill.color = selected ? UISkin.Primary : UISkin.Panel;
                }
            }
            if (glow != null) glow.gameObject.SetActive(selected);
            if (label != null)
                label.color = selected ? new Color(0.14f, 0.10f, 0.02f) : new Color(0.90f, 0.92f, 0.96f);
        }

        /// <summary>Small rounded badge with an optional icon and a bold label.</summary>
        public static RectTransform Pill(Transform parent, string iconName, string text,
            Color iconColor, int width = 150, int height = 52)
        {
            var go = new GameObject("Pill", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(width, height);
            // The frame stretches over the fixed-size badge; with no layout element, the badge
            // keeps its width and height wherever it is placed.
            Frame(go.transform, UISkin.Panel);
            if (!string.IsNullOrEmpty(iconName))
            {
                var ic = Icon(go.transform, iconName, height * 0.5f, iconColor);
                var icRt = ic.rectTransform;
                icRt.pivot = new Vector2(0, 0.5f);
                icRt.anchorMin = icRt.anchorMax = new Vector2(0, 0.5f);
                // The icon sits 14 px from the left edge, vertically centered, with a size of half
                // the badge height.
                icRt.anchoredPosition = new Vector2(14, 0);
            }
            var t = Label(go.transform, text, 22, Color.white);
            t.font = FontBold;
            var tr = (RectTransform)t.transform;
            Stretch(tr);
            // Without an icon the text gets 12 px on both sides; with one, the left inset grows
            // with the badge height to clear the icon.
            tr.offsetMin = new Vector2(string.IsNullOrEmpty(iconName) ? 12 : height * 0.6f, 0);
            tr.offsetMax = new Vector2(-12, 0);
            return rt;
        }
    }
}
