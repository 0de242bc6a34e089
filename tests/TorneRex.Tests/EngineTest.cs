using System;
using System.IO;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneRex.Tests
{
    /// <summary>Each test starts on a fresh engine, with PlayerPrefs in a file of its own.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected EngineTest()
        {
            Environment.SetEnvironmentVariable("TORNEREX_PREFS", Path.Combine(Path.GetTempPath(), "tornerex-test-" + Guid.NewGuid() + ".json"));
            Engine.Reset();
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
