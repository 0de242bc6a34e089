// Engine stand-in (Unity): the typed-command console that plays the user (screen, click, type, set, key, mouse, wait, quit).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class DeviceConsole
    {
        static readonly ConcurrentQueue<string> queue = new();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static volatile bool inputEnded;
        static bool started;
        static int frames;
        static double waitUntil;
        static TextWriter output;

        static TextWriter Out => output ?? Console.Out;

        public static TextWriter Output { get => Out; set => output = value; }

        public static void Start(TextReader input, TextWriter output)
        {
            DeviceConsole.output = output;
            DeviceInput.Hook();
            started = true;
            frames = 0;
            var thread = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = input.ReadLine()) != null) queue.Enqueue(line);
                }
                catch (Exception) { }
                inputEnded = true;
            }) { IsBackground = true, Name = "DeviceConsole" };
            thread.Start();
        }

        // Runs at Engine.BeforeFrame: queued commands in order, pausing on `wait`; end of input quits once drained.
        internal static void RunQueued()
        {
            // The first frame after Start only draws, so that commands see a screen.
            if (!started || frames++ == 0) return;
            while (!Engine.QuitRequested)
            {
                if (clock.Elapsed.TotalSeconds < waitUntil) return;
                bool ended = inputEnded;
                if (!queue.TryDequeue(out var line))
                {
                    if (ended) Engine.QuitRequested = true;
                    return;
                }
                Execute(line);
            }
        }

        public static void Execute(string command)
        {
            DeviceInput.Hook();
            command = command?.Trim() ?? "";
            if (command.Length == 0) return;
            Out.WriteLine("> " + command);
            try { Run(command); }
            catch (Exception e) { Out.WriteLine("error: " + e.Message); }
            Out.Flush();
        }

        static void Run(string command)
        {
            int sp = command.IndexOf(' ');
            string verb = sp < 0 ? command : command[..sp];
            string rest = sp < 0 ? "" : command[(sp + 1)..].Trim();
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "screen": PrintScreen(); break;
                case "click":
                {
                    var nth = System.Text.RegularExpressions.Regex.Match(rest, @"^(.+?)\s+#(\d+)$");   // `click <label> #N`: the Nth match
                    Find(nth.Success ? nth.Groups[1].Value : rest, "button", "buttons", nth.Success ? int.Parse(nth.Groups[2].Value) : 0, "button")?.Click?.Invoke();
                    break;
                }
                case "type":
                {
                    var (target, text) = SplitAssign(rest, "type <placeholder or label> = <text>");
                    Find(target, "input field", "input fields", 0, "input")?.Set?.Invoke(text);
                    break;
                }
                case "set":
                {
                    var (target, value) = SplitAssign(rest, "set <label> = <value>");
                    Find(target, "slider or toggle", "sliders or toggles", 0, "slider", "toggle")?.Set?.Invoke(value);
                    break;
                }
                case "key":
                    if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && args[1] != "down" && args[1] != "up"))
                        throw new ArgumentException("usage: key <name> [down|up]");
                    DeviceInput.Key(args[0], args.Length == 1 ? null : args[1] == "down");
                    break;
                case "mouse":
                    if (args.Length != 2) throw new ArgumentException("usage: mouse <x> <y>");
                    DeviceInput.MoveMouse(Number(args[0]), Number(args[1]));
                    break;
                case "press": DeviceInput.Press(); break;
                case "release": DeviceInput.Release(); break;
                case "scroll":
                    if (args.Length != 1) throw new ArgumentException("usage: scroll <dy>");
                    DeviceInput.Scroll(Number(args[0]));
                    break;
                case "wait":
                    if (args.Length != 1) throw new ArgumentException("usage: wait <seconds>");
                    waitUntil = clock.Elapsed.TotalSeconds + Number(args[0]);
                    break;
                case "quit": Engine.QuitRequested = true; break;
                default: throw new ArgumentException($"unknown command \"{verb}\"");
            }
        }

        static float Number(string s)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) throw new ArgumentException($"not a number: \"{s}\"");
            return f;
        }

        static (string, string) SplitAssign(string rest, string usage)
        {
            int eq = rest.IndexOf('=');
            if (eq < 0) throw new ArgumentException("usage: " + usage);
            return (rest[..eq].Trim(), rest[(eq + 1)..].Trim());
        }

        static List<ScreenItem> Items()
        {
            var items = new List<ScreenItem>();
            foreach (var source in DeviceScreen.Sources.ToArray())
            {
                var got = source();
                if (got != null) items.AddRange(got.Where(i => i != null));
            }
            return items;
        }

        static void PrintScreen()
        {
            foreach (var i in Items())
            {
                string line = i.Kind switch
                {
                    "button" => $"[{i.Label}]" + (i.Interactable ? "" : " (disabled)"),
                    "input" => $"<{i.Label}>: {i.Value}",
                    "slider" => $"{i.Label} = {i.Value}",
                    "toggle" => (IsOn(i.Value) ? "[x] " : "[ ] ") + i.Label,
                    _ => i.Label ?? i.Value,
                };
                Out.WriteLine(new string(' ', 2 * Math.Max(0, i.Depth)) + line);
            }
        }

        static bool IsOn(string v) => v != null && (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1" || v == "x");

        // The one interactable item of these kinds whose label contains the text (an exact label wins among several);
        // with nth > 0, the nth of those items in screen order.
        static ScreenItem Find(string text, string noun, string nouns, int nth, params string[] kinds)
        {
            var all = Items().Where(i => kinds.Contains(i.Kind) && (i.Label ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (nth > 0) { all = all.Skip(nth - 1).Take(1).ToList(); text += $" #{nth}"; }
            var usable = all.Where(i => i.Interactable).ToList();
            if (usable.Count == 1) return usable[0];
            if (usable.Count == 0)
            {
                Out.WriteLine(all.Count > 0 ? $"error: {noun} \"{text}\" is not interactable" : $"error: no {noun} \"{text}\"");
                return null;
            }
            var exact = usable.Where(i => string.Equals(i.Label, text, StringComparison.Ordinal)).ToList();
            if (exact.Count != 1) exact = usable.Where(i => string.Equals(i.Label, text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (exact.Count == 1) return exact[0];
            Out.WriteLine($"error: {usable.Count} {nouns} match \"{text}\"");
            return null;
        }
    }
}
