// Engine stand-in (Unity): the uGUI screen source (what the device console's `screen` shows and acts on) and UI hit tests.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    internal static class UIScreenSource
    {
        static bool _registered;

        internal static void EnsureRegistered()
        {
            if (_registered) return;
            _registered = true;
            DeviceScreen.Sources.Add(Items);
        }

        // Root canvases on active objects, by sortingOrder then creation order.
        static List<Canvas> RootCanvases() =>
            Canvas.All.Where(c => c != null && c.isActiveAndEnabled && !UnderOtherCanvas(c.transform))
                .Select((c, i) => (c, i)).OrderBy(p => p.c.sortingOrder).ThenBy(p => p.i).Select(p => p.c).ToList();

        static bool UnderOtherCanvas(Transform t)
        {
            for (var p = t.parent; p != null; p = p.parent)
                if (p.gameObject.GetComponent<Canvas>() != null) return true;
            return false;
        }

        // One node per object on the walk; Count = reported items below it. Items are indented by the number
        // of ancestors that group two or more items, so single-item wrappers add no indentation.
        sealed class Node { public int Count; }

        sealed class Walk
        {
            public readonly List<ScreenItem> Items = new();
            public readonly List<Node[]> Paths = new();
            public readonly List<Node> Path = new();

            public void Report(ScreenItem item)
            {
                foreach (var n in Path) n.Count++;
                Items.Add(item);
                Paths.Add(Path.ToArray());
            }
        }

        static IEnumerable<ScreenItem> Items()
        {
            var all = new List<ScreenItem>();
            foreach (var canvas in RootCanvases())
            {
                var w = new Walk();
                var root = canvas.transform;
                var group = canvas.GetComponent<CanvasGroup>();
                bool on = group == null || !group.enabled;
                if (!on && group.alpha <= 0.001f) continue;
                for (int i = 0; i < root.childCount; i++) Visit(root.GetChild(i), w, on || group.interactable, false);
                for (int i = 0; i < w.Items.Count; i++) w.Items[i].Depth = w.Paths[i].Count(n => n.Count >= 2);
                int min = w.Items.Count > 0 ? w.Items.Min(it => it.Depth) : 0;
                foreach (var it in w.Items) { it.Depth -= min; all.Add(it); }
            }
            return all;
        }

        static void Visit(Transform t, Walk w, bool groupInteractable, bool inControl)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled)
            {
                if (group.alpha <= 0.001f) return;
                groupInteractable &= group.interactable;
            }
            var nested = go.GetComponent<Canvas>();
            if (nested != null && !nested.enabled) return;

            var button = go.GetComponent<Button>();
            var input = go.GetComponent<InputField>();
            var slider = go.GetComponent<Slider>();
            if (button != null)
            {
                var texts = new List<string>();
                CollectTexts(t, texts);
                foreach (var over in TextsOver(t)) texts.Add(ShownText(over.gameObject).Trim());
                w.Report(new ScreenItem
                {
                    Kind = "button", Label = string.Join(" ", texts),
                    Interactable = button.enabled && button.interactable && groupInteractable,
                    Click = () => { EventSystem.current?.SetSelectedGameObject(button.gameObject); button.onClick.Invoke(); },
                });
                inControl = true;
            }
            else if (input != null)
            {
                string ph = (input.placeholder as Text)?.text ?? "";
                string before = TextJustBefore(t);
                string label = string.IsNullOrEmpty(before) ? ph : string.IsNullOrEmpty(ph) ? before : before + " | " + ph;
                w.Report(new ScreenItem
                {
                    Kind = "input", Label = label, Value = input.DisplayText,
                    Interactable = input.enabled && input.interactable && groupInteractable,
                    Set = v => input.StandInType(v),
                });
                inControl = true;
            }
            else if (slider != null)
            {
                w.Report(new ScreenItem
                {
                    Kind = "slider", Label = NearestLabelBefore(t) ?? go.name,
                    Value = slider.value.ToString("0.###", CultureInfo.InvariantCulture),
                    Interactable = slider.enabled && slider.interactable && groupInteractable,
                    Set = v => slider.value = float.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture),
                });
                inControl = true;
            }
            else if (!inControl && ShownText(go) is string text && !LabelsNextControl(t) && !OverButton(t))
            {
                w.Report(new ScreenItem { Kind = "text", Label = text });
            }

            w.Path.Add(new Node());
            for (int i = 0; i < t.childCount; i++) Visit(t.GetChild(i), w, groupInteractable, inControl);
            w.Path.RemoveAt(w.Path.Count - 1);
        }

        static string ShownText(GameObject go)
        {
            var txt = go.GetComponent<Text>();
            if (txt == null || !txt.enabled || txt.color.a <= 0.001f || string.IsNullOrWhiteSpace(txt.text)) return null;
            return RichTag.Replace(txt.text, "");   // rich text shows without its tags
        }

        static readonly System.Text.RegularExpressions.Regex RichTag = new(@"</?(b|i|size|color)(=[^>]*)?>");

        // Visible texts in a control's subtree (its label), in hierarchy order.
        static void CollectTexts(Transform t, List<string> into)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                if (!c.gameObject.activeSelf) continue;
                var g = c.gameObject.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && g.alpha <= 0.001f) continue;
                if (ShownText(c.gameObject) is string s) into.Add(s.Trim());
                CollectTexts(c, into);
            }
        }

        // A button is labelled by its own texts, then the plain texts drawn over it: later siblings whose centre lies inside it
        // (a layout group sets its children side by side, so there only one that ignores the layout lies over another).
        static IEnumerable<Transform> TextsOver(Transform button)
        {
            if (!(button is RectTransform br) || button.parent == null) yield break;
            var r = br.StandInScreenRect();
            var layout = button.parent.gameObject.GetComponent<LayoutGroup>();
            for (int i = SiblingIndex(button) + 1; i < button.parent.childCount; i++)
            {
                var c = button.parent.GetChild(i);
                if (c.gameObject.activeSelf && c.gameObject.GetComponent<Selectable>() == null && ShownText(c.gameObject) != null
                    && (layout == null || !layout.enabled || c.gameObject.GetComponent<LayoutElement>() is LayoutElement e && e.ignoreLayout)
                    && c is RectTransform cr && r.Contains(cr.StandInScreenRect().center)) yield return c;
            }
        }

        // Whether this text is part of such a button's label (so it isn't reported twice).
        static bool OverButton(Transform t)
        {
            for (int i = SiblingIndex(t) - 1; i >= 0; i--)
            {
                var b = t.parent.GetChild(i);
                if (!b.gameObject.activeSelf || b.gameObject.GetComponent<Button>() == null) continue;
                if (TextsOver(b).Contains(t)) return true;
            }
            return false;
        }

        static int SiblingIndex(Transform t)
        {
            var p = t.parent;
            if (p == null) return -1;
            for (int i = 0; i < p.childCount; i++) if (p.GetChild(i) == t) return i;
            return -1;
        }

        // A text directly followed by an input field or slider is reported as that control's label.
        static bool LabelsNextControl(Transform t)
        {
            int i = SiblingIndex(t);
            if (i < 0 || i + 1 >= t.parent.childCount) return false;
            var next = t.parent.GetChild(i + 1).gameObject;
            return next.activeSelf && (next.GetComponent<InputField>() != null || next.GetComponent<Slider>() != null);
        }

        // The text of the sibling just before this object, when that sibling is a plain visible Text.
        static string TextJustBefore(Transform t)
        {
            int i = SiblingIndex(t);
            if (i <= 0) return null;
            var prev = t.parent.GetChild(i - 1).gameObject;
            if (!prev.activeSelf || prev.GetComponent<Selectable>() != null) return null;
            return ShownText(prev)?.Trim();
        }

        // The nearest visible text before this object among its siblings, then its parent's siblings (two levels).
        static string NearestLabelBefore(Transform t)
        {
            for (int level = 0; level < 3 && t != null && t.parent != null; level++, t = t.parent)
            {
                if (t.gameObject.GetComponent<Canvas>() != null) break;
                for (int i = SiblingIndex(t) - 1; i >= 0; i--)
                {
                    var sib = t.parent.GetChild(i);
                    if (!sib.gameObject.activeSelf || sib.gameObject.GetComponent<Selectable>() != null) continue;
                    var texts = new List<string>();
                    if (ShownText(sib.gameObject) is string own) texts.Add(own);
                    CollectTexts(sib, texts);
                    if (texts.Count > 0) return texts[texts.Count - 1].Trim();
                }
            }
            return null;
        }

        // The topmost visible graphic taking raycasts under a screen point (pixels, bottom-left origin):
        // later canvases (by sortingOrder) and later siblings draw on top.
        internal static GameObject Raycast(Vector2 point)
        {
            GameObject top = null;
            foreach (var canvas in RootCanvases())
                Raycast(canvas.transform, new Rect(0f, 0f, Screen.width, Screen.height), point, ref top);
            return top;
        }

        static void Raycast(Transform t, Rect parentRect, Vector2 point, ref GameObject top)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && (!group.blocksRaycasts || group.alpha <= 0.001f)) return;
            var r = t is RectTransform rt && rt.parent is RectTransform ? rt.StandInScreenRect(parentRect) : parentRect;
            var g = go.GetComponent<Graphic>();
            if (g != null && g.enabled && g.raycastTarget
                && point.x >= r.x && point.x <= r.x + r.width && point.y >= r.y && point.y <= r.y + r.height) top = go;
            for (int i = 0; i < t.childCount; i++) Raycast(t.GetChild(i), r, point, ref top);
        }

        // Whether every CanvasGroup above (and on) this object lets its controls be used.
        internal static bool GroupsInteractable(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var group = t.gameObject.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable) return false;
            }
            return true;
        }
    }
}
