// Engine stand-in (Unity): IMGUI (GUI, GUILayout), which lays out nothing and reports what is drawn to the device stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class GUIContent
    {
        static readonly GUIContent empty = new GUIContent("");
        public static GUIContent none => empty;

        public string text { get; set; }

        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public class GUI
    {
        static GUISkin _skin;
        public static GUISkin skin => _skin ??= new GUISkin();
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// Box and DrawTexture draw and record nothing in this stub, while Unity draws them, so
        /// only labels, buttons and sliders reach the recorder.
        /// </summary>
        public static void Box(Rect position, GUIContent content) { }
        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void Label(Rect position, string text, GUIStyle style) => ImGuiRecorder.Label(text);
        public static bool Button(Rect position, string text) => ImGuiRecorder.Button(text);
    }

    public class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) => ImGuiRecorder.Depth++;
        public static void EndArea() => ImGuiRecorder.Depth = Math.Max(0, ImGuiRecorder.Depth - 1);
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => ImGuiRecorder.Label(text);
        public static bool Button(string text, params GUILayoutOption[] options) => ImGuiRecorder.Button(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => ImGuiRecorder.Slider(value, leftValue, rightValue);
    }

    public class GUILayoutUtility
    {
        /// <summary>
        /// GetRect reserves no layout space in this stub and returns a rect at the origin with the
        /// requested size, unlike Unity, which places the rect in the current layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}

namespace UnityEngine.StandIn
{
    // Collects the items of each OnGUI pass (Engine.GuiBegin .. GuiEnd) and answers clicks and sets on the next pass.
    internal static class ImGuiRecorder
    {
        static List<ScreenItem> current = new(), last = new();
        static readonly Dictionary<string, int> seen = new();
        static readonly Dictionary<string, string> pending = new();
        static readonly HashSet<string> armed = new();
        static string lastLabel;
        internal static int Depth;

        static ImGuiRecorder()
        {
            Engine.GuiBegin += Begin;
            Engine.GuiEnd += End;
            Engine.OnReset += () => { current = new(); last = new(); pending.Clear(); armed.Clear(); Depth = 0; };
            DeviceScreen.Sources.Add(() => last);
        }

        static void Begin()
        {
            current = new List<ScreenItem>();
            seen.Clear();
            lastLabel = null;
            Depth = 0;
            armed.Clear();
            armed.UnionWith(pending.Keys);
        }

        static void End()
        {
            last = current;
            current = new List<ScreenItem>();
            foreach (var k in armed) pending.Remove(k);
            armed.Clear();
        }

        // Identity of a drawn item within a pass: kind, label and its ordinal among equal ones.
        static string Key(string kind, string label)
        {
            string k = kind + "\n" + label;
            seen.TryGetValue(k, out int n);
            seen[k] = n + 1;
            return k + "\n" + n;
        }

        static bool Take(string key, out string value)
        {
            if (armed.Contains(key) && pending.Remove(key, out value)) return true;
            value = null;
            return false;
        }

        internal static void Label(string text)
        {
            lastLabel = text;
            current.Add(new ScreenItem { Depth = Depth, Kind = "label", Label = text });
        }

        internal static bool Button(string text)
        {
            string key = Key("button", text);
            // In Unity, Button returns true during the click's own event. Here a Click only queues
            // the key, so Button returns true in the next pass that Begin arms, and only for the
            // item with the same text and ordinal.
            current.Add(new ScreenItem { Depth = Depth, Kind = "button", Label = text, Click = () => pending[key] = null });
            return Take(key, out _);
        }

        internal static float Slider(float value, float min, float max)
        {
            string label = lastLabel;
            string key = Key("slider", label);
            if (Take(key, out var v))
                value = Math.Clamp(float.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture), Math.Min(min, max), Math.Max(min, max));
            current.Add(new ScreenItem
            {
                Depth = Depth, Kind = "slider", Label = label, Value = value.ToString("0.###", CultureInfo.InvariantCulture),
                Set = s =>
                {
                    if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw new ArgumentException($"not a number: \"{s}\"");
                    pending[key] = s;
                },
            });
            return value;
        }
    }
}
