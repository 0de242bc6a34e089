using System;
using System.IO;
using System.Reflection;
using TorneRex.Sim;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneRex.Tests
{
    /// <summary>Each test starts as a fresh process would: a fresh engine, no session, PlayerPrefs in a file of its own.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected EngineTest()
        {
            Environment.SetEnvironmentVariable("TORNEREX_PREFS", Path.Combine(Path.GetTempPath(), "tornerex-test-" + Guid.NewGuid() + ".json"));
            NewProcess();
        }

        /// <summary>What a restart of the program loses: the engine's objects and the game's process-wide statics.</summary>
        protected static void NewProcess()
        {
            Engine.Reset();
            typeof(AuthSession).GetProperty(nameof(AuthSession.AccessToken)).SetValue(null, null);
            typeof(AuthSession).GetProperty(nameof(AuthSession.Email)).SetValue(null, null);
            typeof(OnlineClient).GetField(nameof(OnlineClient.SessionExpired), BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Runs frames of <paramref name="dt"/> seconds until <paramref name="done"/> or the frame budget runs out.</summary>
        protected static bool RunUntil(Func<bool> done, int maxFrames = 600, float dt = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Engine.Frame(dt);
            }
            return done();
        }

        public void Dispose()
        {
            var prefs = Environment.GetEnvironmentVariable("TORNEREX_PREFS");
            Engine.Reset();
            if (File.Exists(prefs)) File.Delete(prefs);
        }
    }
}
