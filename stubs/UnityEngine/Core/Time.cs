// Engine stand-in (Unity): Time, Application, Debug, SystemInfo and QualitySettings.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_deltaTime, s_unscaledDeltaTime, s_time, s_unscaledTime, s_fixedTime;
        internal static float s_fixedDeltaTime = 0.02f, s_maximumDeltaTime = 0.3333333f, s_timeScale = 1f;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        public static float deltaTime => s_inFixedStep ? s_fixedDeltaTime : s_deltaTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float time => s_inFixedStep ? s_fixedTime : s_time;
        public static float unscaledTime => s_unscaledTime;
        public static float fixedDeltaTime { get => s_fixedDeltaTime; set => s_fixedDeltaTime = Math.Max(0.0001f, value); }
        public static float maximumDeltaTime { get => s_maximumDeltaTime; set => s_maximumDeltaTime = value; }
        public static float timeScale { get => s_timeScale; set => s_timeScale = Math.Max(0f, value); }

        internal static void ResetDefaults()
        {
            s_deltaTime = s_unscaledDeltaTime = s_time = s_unscaledTime = s_fixedTime = 0f;
            s_fixedDeltaTime = 0.02f; s_maximumDeltaTime = 0.3333333f; s_timeScale = 1f;
            s_frameCount = 0; s_inFixedStep = false;
        }
    }

    public static class Application
    {
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            Engine.ExitCode = exitCode;
            Engine.QuitRequested = true;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go straight to standard output (Log) or standard error (the rest, with a
        /// bracketed prefix), not through Unity's log handler and without a stack trace.
        /// </summary>
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[exception] " + exception);
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static string processorType
        {
            get
            {
                try
                {
                    foreach (var line in System.IO.File.ReadLines("/proc/cpuinfo"))
                        if (line.StartsWith("model name")) return line.Substring(line.IndexOf(':') + 1).Trim();
                }
                catch (Exception) { }
                // Off Linux, or with no "model name" line, this gives only the architecture name
                // such as X64, not a processor model as Unity reports.
                return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
            }
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
