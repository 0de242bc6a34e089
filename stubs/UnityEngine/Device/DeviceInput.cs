// Engine stand-in (Unity): simulated keyboard and mouse state that the typed commands change.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class DeviceInput
    {
        internal sealed class ButtonState { public bool Pressed, Down, Up, Tap; }

        static readonly Dictionary<string, string> aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["left"] = "leftArrow", ["right"] = "rightArrow", ["up"] = "upArrow", ["down"] = "downArrow",
            [","] = "comma", ["."] = "period", ["="] = "equals", ["-"] = "minus", ["["] = "leftBracket", ["]"] = "rightBracket",
            ["+"] = "numpadPlus", ["esc"] = "escape", ["return"] = "enter", ["shift"] = "leftShift", ["alt"] = "leftAlt", ["ctrl"] = "leftCtrl",
        };
        static readonly Dictionary<string, ButtonState> keys = new(StringComparer.OrdinalIgnoreCase);
        static readonly List<Action> pending = new();
        internal static readonly ButtonState LeftButton = new(), RightButton = new(), MiddleButton = new();

        public static Vector2 MousePosition { get; private set; }
        public static Vector2 MouseDelta { get; private set; }
        public static Vector2 MouseScroll { get; private set; }

        static DeviceInput()
        {
            foreach (var n in new[] { "escape", "space", "enter", "tab", "backspace", "delete", "comma", "period", "equals", "minus",
                "leftBracket", "rightBracket", "slash", "backslash", "semicolon", "quote", "backquote",
                "leftArrow", "rightArrow", "upArrow", "downArrow", "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl", "rightCtrl",
                "numpadPlus", "numpadMinus", "numpadEnter", "home", "end", "pageUp", "pageDown" })
                keys[n] = new ButtonState();
            for (char c = 'a'; c <= 'z'; c++) keys[c.ToString()] = new ButtonState();
            for (int i = 0; i <= 9; i++) { keys["digit" + i] = new ButtonState(); aliases[i.ToString()] = "digit" + i; }
            for (int i = 1; i <= 12; i++) keys["f" + i] = new ButtonState();
            MousePosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Engine.BeforeFrame += OnBeforeFrame;
            Engine.OnReset += Reset;
        }

        internal static void Hook() { }

        static void OnBeforeFrame()
        {
            DeviceConsole.RunQueued();
            BeginFrame();
        }

        internal static ButtonState KeyState(string name) => keys[name];

        public static string KeyName(string name)
        {
            if (aliases.TryGetValue(name, out var a)) name = a;
            if (name.EndsWith("Key", StringComparison.Ordinal) && name.Length > 3 && !keys.ContainsKey(name)) name = name[..^3];
            foreach (var k in keys.Keys) if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }

        // down: true = hold, false = release, null = tap (pressed this frame, released the next).
        public static void Key(string name, bool? down)
        {
            var k = KeyName(name) ?? throw new ArgumentException($"no key \"{name}\"");
            var s = keys[k];
            pending.Add(() => Apply(s, down));
        }

        public static void MoveMouse(float x, float y) => pending.Add(() =>
        {
            var p = new Vector2(x, y);
            MouseDelta += p - MousePosition;
            MousePosition = p;
        });

        public static void Press() => pending.Add(() => Apply(LeftButton, true));
        public static void Release() => pending.Add(() => Apply(LeftButton, false));
        public static void Scroll(float dy) => pending.Add(() => MouseScroll += new Vector2(0f, dy));

        static void Apply(ButtonState s, bool? down)
        {
            if (down == false)
            {
                if (s.Pressed) { s.Pressed = false; s.Up = true; }
                s.Tap = false;
                return;
            }
            if (!s.Pressed) { s.Pressed = true; s.Down = true; }
            s.Tap = down == null;
        }

        static IEnumerable<ButtonState> AllButtons()
        {
            foreach (var s in keys.Values) yield return s;
            yield return LeftButton; yield return RightButton; yield return MiddleButton;
        }

        // Start of a frame: clear the "this frame" flags, release last frame's taps, then apply the queued changes.
        internal static void BeginFrame()
        {
            foreach (var s in AllButtons())
            {
                s.Down = s.Up = false;
                if (s.Tap) { s.Tap = false; s.Pressed = false; s.Up = true; }
            }
            MouseDelta = Vector2.zero;
            MouseScroll = Vector2.zero;
            var todo = pending.ToArray();
            pending.Clear();
            foreach (var a in todo) a();
        }

        public static void Reset()
        {
            foreach (var s in AllButtons()) s.Pressed = s.Down = s.Up = s.Tap = false;
            pending.Clear();
            MousePosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            MouseDelta = MouseScroll = Vector2.zero;
        }
    }
}
