using TorneRex.Data;
using TorneRex.Gameplay;
using TorneRex.Input;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>The sandbox start: a charged throw (Esc cancels one) at the seeded pile, and the throw, spin and aim rules it rests on.</summary>
    public class SandboxTests : EngineTest
    {
        [Fact]
        public void Throw_PileSettles_WonPogsTaken_RestRestacked()
        {
            Assert.True(Player.Build("sandbox"));
            Engine.Frame(1f / 60f);
            var sb = Object.FindAnyObjectByType<SandboxController>();
            int n = sb.Pogs.Count;
            // The sandbox seeds its pile with stackTuning.count pogs, and n is that count
            // throughout.
            Assert.Equal(sb.config.stackTuning.count, n);
            Do("mouse 960 500");
            Do("press");
            // 18 frames at 1/60 s give 0.3 s of charge before it is cancelled.
            for (int i = 0; i < 18; i++) Engine.Frame(1f / 60f);
            Do("key esc");                                           // Esc cancels the charge: the release throws nothing
            Engine.Frame(1f / 60f);
            Assert.Contains("Charging False", Screen());
            Do("release");
            for (int i = 0; i < 60; i++) Engine.Frame(1f / 60f);
            Assert.Null(sb.Throw.Slammer);
            // LastTotal stays 0 until a throw settles. A 0 with an unchanged pile means nothing
            // was thrown.
            Assert.Equal((0, n), (sb.LastTotal, sb.Pogs.Count));
            Do("press");
            // 36 frames are 0.6 s, above the 0.5 s that throws in
            // Release_ThrowsOnlyAfterMinCharge.
            for (int i = 0; i < 36; i++) Engine.Frame(1f / 60f);
            Assert.Contains("Charging True", Screen());
            Do("release");
            Assert.NotNull(sb.Throw.Slammer);
            // The pile gets up to 900 frames, 15 s at 60 fps, to come to rest.
            Assert.True(RunUntil(() => sb.LastTotal > 0, 900), "the pile never settled");
            int won = sb.LastFaceUp;
            Assert.Equal(n, sb.LastTotal);
            Assert.InRange(won, 1, n);
            Assert.Contains($"Last throw: won {won}/{n}", Screen());
            Assert.Equal(won, sb.TotalWon);
            // Won pogs are taken and the rest restacked on the frame after the result is shown.
            Engine.Frame(1f / 60f);
            int left = won == n ? n : n - won;                       // a cleared stack is dealt afresh
            Assert.Equal(left, sb.Pogs.Count);
            // Taken pogs leave the scene as well as the list.
            Assert.Equal(left, Object.FindObjectsByType<Pog>(FindObjectsSortMode.None).Length);
            foreach (var p in sb.Pogs)
            {
                Assert.True(p.Body.IsKinematic);                     // frozen in a stack on the pile centre
                Assert.Equal(0f, new Vector2(p.transform.position.x, p.transform.position.z).magnitude, 3);
            }
        }

        /// <summary>A release throws at the meter's power only after minChargeTime; a quicker click (or a stray one, press and release at once) is no throw.</summary>
        [Theory]
        [InlineData(0.1f, false, 0f)]
        [InlineData(0.5f, true, 0.65f)]
        public void Release_ThrowsOnlyAfterMinCharge(float held, bool throws, float power)
        {
            var go = new GameObject("Thrower");
            var t = go.AddComponent<ThrowController>();
            t.config = GameConfigLoader.Load();
            t.aim = go.AddComponent<AimController>();
            int thrown = 0;
            t.Thrown += (s, spec) => thrown++;
            t.BeginCharge();
            t.TickCharge(held);
            t.Release();
            Assert.False(t.IsCharging);
            Assert.Equal(throws ? 1 : 0, thrown);
            // After 0.5 s of charge the meter stands at 0.65.
            if (throws) Assert.Equal(power, t.LastThrow.power, 4);
            t.Release();                                             // no charge, no throw
            Assert.Equal(throws ? 1 : 0, thrown);
        }

        /// <summary>Held spin keys stop at the unit disc (diagonals too) and curl at ±1.</summary>
        [Theory]
        [InlineData("right", "up", ".", 1f)]
        [InlineData("left", "down", ",", -1f)]
        public void SpinKeys_ClampOffsetToUnitDisc_CurlToOne(string side, string back, string curl, float sign)
        {
            var go = new GameObject("Input");
            var input = go.AddComponent<PlayerInputRouter>();
            var spin = go.AddComponent<SpinInput>();
            foreach (var k in new[] { side, back, curl }) DeviceConsole.Execute($"key {k} down");
            Engine.Frame(1f / 60f);
            // Four ticks of 0.5 s push both axes to the edge. The diagonal is clamped to length 1,
            // so each axis ends at √0.5 ≈ 0.7071.
            for (int i = 0; i < 4; i++) spin.Tick(input, 0.5f);
            Assert.Equal(sign * Mathf.Sqrt(0.5f), spin.ClickOffset.x, 4);
            Assert.Equal(sign * Mathf.Sqrt(0.5f), spin.ClickOffset.y, 4);
            Assert.Equal(sign, spin.CurlInput);
        }

        /// <summary>The pointer's hit on the aim plane is kept inside maxAimRadius of the pile centre.</summary>
        [Theory]
        [InlineData(0.3f, 0f)]
        [InlineData(2f, 1.5f)]
        public void Aim_ClampedToPileRadius(float pileX, float aimX)
        {
            // The tag lets Camera.main find this camera.
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.transform.SetPositionAndRotation(new Vector3(0f, 10f, 0f), Quaternion.Euler(90f, 0f, 0f));   // looking straight down
            var aim = new GameObject("Aim").AddComponent<AimController>();
            // With pileX 0.3, the hit at x 0 is 0.3 away, inside the 0.5 radius, so it stays. With
            // pileX 2 it is 2 away and is pulled to 2 − 0.5 = 1.5.
            aim.pileCenter = new Vector3(pileX, 0f, 0f);
            aim.planeY = 0.2f;
            aim.maxAimRadius = 0.5f;
            var p = aim.UpdateAim(new Vector2(960f, 540f));                 // screen centre: the ray hits (0, 0.2, 0)
            Assert.Equal(aimX, p.x, 3);
            Assert.Equal(0.2f, p.y, 3);
            Assert.Equal(0f, p.z, 3);
        }
    }
}
