/*
 * Tests the deterministic match simulation and its parts. These are MatchSimulator turns run from
 * a seed and a ThrowSpec, a worker run that polls a local HTTP server for a job and posts the
 * result, flip detection, throw math, seeded stack layout, rest detection, slam events taken from
 * a recording, and catalog and modifier building. Sweep builds the throw that the direct runs use.
 * The worker test compares its posted result with a direct run of the same throw by final hash and
 * won indices. Many expected numbers come from the defaults of freshly created tuning assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TorneRex.Core;
using TorneRex.Data;
using TorneRex.Gameplay;
using TorneRex.Physics;
using TorneRex.Sim;
using UnityEngine;
using Xunit;

namespace TorneRex.Tests
{
    public class SimTests : EngineTest
    {
        // The worker's sweep throw: above the centre (plus an x offset), straight down, power 1.
        static ThrowSpec Sweep(float tilt, float off, int seed) => new ThrowSpec
        {
            launchPoint = Vector3.up * (GameConfigLoader.Load().throwTuning.launchHeight + 2f) + new Vector3(off, 0f, 0f),
            aimDir = Vector3.forward, power = 1f, slammerTiltDeg = tilt, rngSeed = seed,
        };

        static MatchSimulator Sim()
        {
            // A PhysicsBootstrap object is created before the simulator, which is then built from
            // the loaded config.
            new GameObject("PhysicsBootstrap").AddComponent<PhysicsBootstrap>();
            return new MatchSimulator(GameConfigLoader.Load());
        }

        [Fact]
        public void RunTurn_SameSeedAndThrow_SameFinalHash()
        {
            var sim = Sim();
            var a = sim.RunTurn(4, Sweep(60f, 0.3f, 4), 8);
            // Two turns on the same simulator object with equal input must give equal hashes and
            // wins.
            var b = sim.RunTurn(4, Sweep(60f, 0.3f, 4), 8);
            Assert.Equal(a.finalHash, b.finalHash);
            Assert.Equal(a.wonIndices, b.wonIndices);
        }

        [Fact]
        public void RunTurn_HardCentreSlam_WinsPogs()
        {
            // Zero tilt and no offset: a straight-down centre slam with seed 1 into 8 pogs.
            var r = Sim().RunTurn(1, Sweep(0f, 0f, 1), 8);
            Assert.True(r.commits > 0, "no flip committed");
            Assert.True(r.wonCount > 0, $"no pog won (commits {r.commits})");
            Assert.Equal(r.wonCount, r.wonIndices.Count);
        }

        [Fact]
        public void Worker_RunsPolledJob_PostsWireResult()
        {
            // Seed 2 and count 6 match the direct RunTurn below; apart from power and adz, the
            // throw input fields keep their defaults.
            var job = new WireJob
            {
                jobId = "job-00000001", seed = 2, count = 6, catalogVersion = 0,
                input = new WireThrowInput { power = 1f, adz = 1f },
            };
            int port;
            { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            // Written on the listener thread and polled from the test thread.
            string posted = null; int polls = 0;
            new Thread(() =>
            {
                try
                {
                    while (http.IsListening)
                    {
                        var c = http.GetContext();
                        var path = c.Request.Url.AbsolutePath;
                        string answer = null;
                        // Only the first poll gets the job; later polls get no body and status
                        // 204.
                        if (path == "/worker/poll" && polls++ == 0) answer = JsonUtility.ToJson(job);
                        else if (path == "/worker/result") posted = new StreamReader(c.Request.InputStream).ReadToEnd();
                        // 200 for the job and for the posted result, 404 for a catalog request,
                        // 204 for any other request.
                        c.Response.StatusCode = answer != null || path == "/worker/result" ? 200 : path == "/catalog" ? 404 : 204;
                        if (answer != null) { var bytes = System.Text.Encoding.UTF8.GetBytes(answer); c.Response.OutputStream.Write(bytes, 0, bytes.Length); }
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            // The worker start reads this variable; the finally block clears it and stops the
            // listener even when an assert fails.
            Environment.SetEnvironmentVariable("TORNEREX_SERVER_URL", $"http://127.0.0.1:{port}");
            try
            {
                Assert.True(Player.Build("worker"));
                Assert.True(RunUntil(() => { Thread.Sleep(2); return posted != null; }, 3000), "no result posted");
            }
            finally { Environment.SetEnvironmentVariable("TORNEREX_SERVER_URL", null); http.Stop(); }

            var res = JsonUtility.FromJson<WireResult>(posted);
            Assert.Equal(job.jobId, res.jobId);
            // The job's throw as RunJob reads it: zero launch point = 2 above the launch height.
            var direct = new MatchSimulator(GameConfigLoader.Load()).RunTurn(2, Sweep(0f, 0f, 2), 6);
            Assert.Equal(direct.wonIndices.ToArray(), res.wonIndices);
            Assert.Equal(direct.finalHash.ToString("X8"), res.finalHashHex);
            var rec = JsonUtility.FromJson<SlamRecording>(res.recordingJson);
            // Six pogs plus the slammer make seven bodies, with the slammer first.
            Assert.Equal(7, rec.bodies.Count);
            Assert.True(rec.bodies[0].isSlammer && rec.frameCount > 1);
            // Each body stores one rotation per recorded frame.
            Assert.All(rec.bodies, b => Assert.Equal(rec.frameCount, b.rot.Count));
            // Serialising the parsed recording gives back the same JSON, so the recording
            // round-trips through JsonUtility unchanged.
            Assert.Equal(res.recordingJson, JsonUtility.ToJson(rec));
        }

        [Theory]
        [InlineData(0.4f, -2f, 0, true)]     // strong off-centre hit
        [InlineData(0.05f, -0.01f, 0, false)] // weak near-centre tap
        [InlineData(0.25f, -0.3f, 4, true)]   // moderate hit under a few covers
        [InlineData(0.25f, -0.3f, 8, false)]  // the same under a deep pile
        public void FlipDetector_CommitsOnStrongOffCentreImpulse(float x, float jy, int covers, bool commit)
        {
            // A fresh FlipTuning, so its default values set the threshold and omega range.
            var t = ScriptableObject.CreateInstance<FlipTuning>();
            var d = FlipDetector.Evaluate(new FlipInput
            {
                impulse = new Vector3(0f, jy, 0f), contactPoint = new Vector3(x, 0f, 0f), up = Vector3.up,
                mass = 1f, radius = 0.5f, baseStability = 1f, coveringPogs = covers,
            }, t);
            Assert.Equal(commit, d.commit);
            // The threshold starts at 0.15 and grows by 25% per covering pog: 4 covers give 0.15 ×
            // 2 = 0.3, and 8 covers give 0.15 × 3 = 0.45.
            Assert.Equal(0.15f * (1f + 0.25f * covers), d.threshold, 4);
            if (commit) Assert.InRange(d.omegaFlip, t.baseFlipOmega, t.maxFlipOmega);
            Assert.Equal(1f, Mathf.Abs(d.flipAxis.z), 4); // axis ⟂ the lever arm (x), horizontal
        }

        [Theory]
        [InlineData(0f, 1f, 0f, 22f)]
        [InlineData(30f, 0.5f, 30f, 17f)]
        [InlineData(90f, 2f, 60f, 22f)] // angle and power clamp
        public void ThrowMath_LaunchVelocity(float angle, float power, float fromDown, float speed)
        {
            var spec = new ThrowSpec { aimDir = Vector3.right, launchAngleDeg = angle, power = power };
            var v = ThrowMath.ResolveLaunchVelocity(spec, ScriptableObject.CreateInstance<ThrowTuning>());
            // With default tuning, power 0.5 gives 17 and power 1 gives 22, and power 2 is clamped
            // to the same 22 as power 1.
            Assert.Equal(speed, v.magnitude, 3);
            // The angle is measured from straight down; 90° comes back clamped to 60°.
            Assert.Equal(fromDown, Vector3.Angle(v, Vector3.down), 1);
            // The velocity stays in the plane of the aim direction and down.
            Assert.True(v.x >= 0f && Mathf.Abs(v.z) < 1e-4f);
        }

        [Fact]
        public void ThrowMath_TiltAndSlamAim()
        {
            Assert.Equal(Quaternion.identity, ThrowMath.LaunchRotation(new ThrowSpec { slammerTiltDeg = 0f }));
            var rot = ThrowMath.LaunchRotation(new ThrowSpec { aimDir = Vector3.forward, slammerTiltDeg = 120f });
            // A requested tilt of 120° leaves the slammer's up axis 89° from vertical, so large
            // tilts are capped.
            Assert.Equal(89f, Vector3.Angle(rot * Vector3.up, Vector3.up), 1);
            var tt = ScriptableObject.CreateInstance<ThrowTuning>();
            ThrowMath.ComputeSlam(new Vector3(1f, 0f, 1f), 45f, 1f, tt, Vector3.back, out var lp, out var vel);
            // Target (1, 0, 1) at 45°, power 1, with aim direction back: the launch point is 5
            // above and 5 back along z, at (1, 5, -4).
            Assert.True((lp - new Vector3(1f, 5f, -4f)).magnitude < 1e-4f);
            // The launch velocity points straight from the launch point to the target.
            Assert.Equal(0f, Vector3.Angle(vel, new Vector3(1f, 0f, 1f) - lp), 1);
        }

        [Fact]
        public void StackGenerator_SeedFixesLayout()
        {
            var cfg = GameConfigLoader.Load();
            // Joins each pog's position and two rotation components into one string per layout, so
            // a single equality check covers the whole stack.
            string Layout(int seed) => string.Join(";", StackGenerator.Generate(cfg, new PhysXWorld(), seed, null, Vector3.zero, null, null, 6)
                .Select(p => $"{p.transform.position.x} {p.transform.position.y} {p.transform.position.z} {p.transform.rotation.x} {p.transform.rotation.w}"));
            Assert.Equal(Layout(7), Layout(7));
            Assert.NotEqual(Layout(7), Layout(8));
        }

        /// <summary>
        /// A bodiless physics world whose rest answer is set by the test.
        /// </summary>
        sealed class World : IPhysicsWorld
        {
            public bool Resting;
            public IReadOnlyList<IPhysicsBody> Bodies { get; } = new List<IPhysicsBody>();
            public void Register(IPhysicsBody body) { }
            public bool AllResting(in RestThresholds t) => Resting;
        }

        [Theory]
        [InlineData(true, 12)]   // settles after holdSteps of rest
        [InlineData(false, 16)]  // never rests: times out at 4 s
        public void RestStateDetector_SettlesOrTimesOut(bool resting, int steps)
        {
            var det = new RestStateDetector();
            var world = new World { Resting = resting };
            det.Begin();
            int n = 0;
            // Steps of 0.25 s: resting settles after 12 ticks (3 s), and never resting stops at 16
            // ticks (4 s); the 1000 cap ends the loop if the detector stays active.
            while (det.Active && n < 1000) { n++; det.Tick(world, RestThresholds.Default, 0.25f); }
            Assert.Equal(steps, n);
            // Settled is true after a timeout as well as after real rest.
            Assert.True(det.Settled);
        }

        [Fact]
        public void SlamEventDeriver_LaunchImpactFlipSettle()
        {
            var slam = new BodyTrack { isSlammer = true };
            var pog = new BodyTrack();
            for (int f = 0; f < 10; f++)
            {
                slam.pos.Add(Vector3.down * (0.5f * Mathf.Min(f, 4))); // 15 m/s, stopped at frame 5
                slam.rot.Add(Quaternion.identity);
                pog.pos.Add(Vector3.zero);
                pog.rot.Add(f == 7 ? Quaternion.AngleAxis(180f, Vector3.right) : Quaternion.identity); // flips back too soon to count
            }
            // The pog is body 0 and the slammer body 1, in list order.
            var rec = new SlamRecording { frameCount = 10, bodies = { pog, slam } };
            var ev = SlamEventDeriver.Derive(rec);
            Assert.Equal(new[] { SlamEventKind.Launch, SlamEventKind.Impact, SlamEventKind.Flip, SlamEventKind.Settle },
                ev.Select(e => e.kind));
            Assert.Equal(1, ev[0].body);
            // Event times are frame / 30, so the impact at frame 5 is 5/30 s.
            Assert.Equal(5f / 30f, ev[1].time, 4);
            Assert.Equal(7f / 30f, ev[2].time, 4);
            Assert.Equal(0, ev[2].body);
            Assert.Equal(9f / 30f, ev[3].time, 4);
            // A one-frame recording yields no events.
            Assert.Empty(SlamEventDeriver.Derive(new SlamRecording { frameCount = 1, bodies = { slam } }));
        }

        [Fact]
        public void PogCatalog_FromCatalogData_BuildsDefsAndSlammers()
        {
            var cat = PogCatalog.FromCatalogData(new CatalogData
            {
                version = 3,
                defs = new[]
                {
                    new PogDefData { id = "ace", rarity = "rare", radius = 0f, frontArtHash = "h1",
                        modifiers = new[] { new ModData { key = "heavy", value = 3f }, new ModData { key = "laser", value = 1f } } },
                    new PogDefData { id = "", rarity = "rare" },
                    new PogDefData { id = "odd", rarity = "mythic" },
                },
                slammers = new[] { new SlammerDefData { id = "iron", colorHex = "#FF0000", frontArtHash = "h2" } },
            });
            Assert.Equal(3, cat.Version);
            // The def with an empty id is dropped.
            Assert.Equal(new[] { "ace", "odd" }, cat.Defs.Keys.OrderBy(k => k));
            var ace = cat.Get("ace");
            Assert.Equal(PogRarity.Rare, ace.rarity);
            // An unknown rarity falls back to Common.
            Assert.Equal(PogRarity.Common, cat.Get("odd").rarity);
            // A radius of zero is replaced by 0.05.
            Assert.Equal(0.05f, ace.radius);
            // Only "heavy" becomes a modifier; "laser" yields none.
            Assert.Equal(3f, Assert.IsType<HeavyModifier>(Assert.Single(ace.modifiers)).massMultiplier);
            var iron = cat.GetSlammer("iron");
            // "#FF0000" parses to red.
            Assert.Equal(Color.red, iron.color);
            // curlAuthority is 1 when the data gives none.
            Assert.Equal(1f, iron.curlAuthority);
            Assert.Equal("h1", cat.ArtHash("ace"));
            // Slammer art hashes are keyed with a "slammer:" prefix.
            Assert.Equal("h2", cat.ArtHash("slammer:iron"));
        }

        [Theory]
        [InlineData("heavy", typeof(HeavyModifier))]
        [InlineData(" Wobble ", typeof(WobbleModifier))]
        [InlineData("BOUNCY", typeof(BouncyModifier))]
        [InlineData("none", null)]
        [InlineData("laser", null)]
        public void ModifierRegistry_CreatesByKey(string key, Type type)
            => Assert.Equal(type, ModifierRegistry.Create(key, 1f)?.GetType());
    }
}
