/*
 * Turns simulated slam events into feedback you see and hear. Awake builds five world-space
 * particle systems that never emit on their own. Begin binds a round's centre, slammer and pogs.
 * Fire then maps each SlamEvent to a sound, a particle burst, a camera shake and a scale squash,
 * with the event's intensity scaling every amount through a clamped Lerp. Squashes run as one
 * coroutine per transform, held in a dictionary, so a new hit on the same body replaces the
 * running squash. Celebrate closes the round.
 */
using System.Collections.Generic;
using TorneRex.Sim;
using UnityEngine;
using U = UnityEngine.Rendering.Universal;

namespace TorneRex.Presentation
{
    /// <summary>
    /// The slam you FEEL: dust and sparks on impact, a pop and a pebble-clack on a
    /// flip, a puff when things settle, and a shower when you win. All procedural, so
    /// a round is a handful of small systems - no asset to match.
    ///
    /// SortingOrder is raised on every system: without it sparks and dust sit BEHIND the
    /// shadow discs, which read as the effect failing rather than the layering.
    /// </summary>
    public sealed class SlamFx : MonoBehaviour
    {
        /// <summary>
        /// Optional: every shake call checks it for null, so effects still play when SetCamera was
        /// never called.
        /// </summary>
        CameraRig _rig;
        Vector3 _center;
        Transform _slammer;
        IList<Transform> _pogs;

        ParticleSystem _dust, _spark, _pop, _puff, _confetti;

        void Awake()
        {
            // The arguments after the colour are start size, start speed, lifetime, gravity
            // modifier and cone-or-sphere shape; Puff's negative gravity makes it drift upward
            // instead of falling.
            _dust     = MakePS("Dust",     new Color(0.80f, 0.74f, 0.62f), 0.22f, 2.2f, 0.70f, 0.35f, true);
            _spark    = MakePS("Spark",    new Color(1.00f, 0.85f, 0.45f), 0.07f, 5.5f, 0.35f, 0.80f, false);
            _pop      = MakePS("Pop",      new Color(0.55f, 0.85f, 1.00f), 0.10f, 2.6f, 0.40f, 0.20f, false);
            _puff     = MakePS("Puff",     new Color(0.85f, 0.85f, 0.90f), 0.30f, 1.0f, 0.80f, -0.05f, true);
            _confetti = MakePS("Confetti", new Color(1.00f, 0.85f, 0.20f), 0.13f, 6.5f, 1.80f, 0.9f, true);
        }

        public void SetCamera(CameraRig rig) { _rig = rig; }

        /// <summary>
        /// Call before firing a round's events; stopping and forgetting the old squash coroutines
        /// keeps them from touching the previous round's bodies.
        /// </summary>
        public void Begin(Vector3 center, Transform slammer, IList<Transform> pogs)
        {
            _center = center; _slammer = slammer; _pogs = pogs;
            // Clear any leftover squash from a cancelled round.
            foreach (var kv in _squashes) if (kv.Value != null) StopCoroutine(kv.Value);
            _squashes.Clear();
        }

        public void Fire(SlamEvent e)
        {
            Vector3 world = _center + e.pos;
            switch (e.kind)
            {
                case SlamEventKind.Launch:
                    AudioKit.Whoosh(e.intensity);
                    break;
                case SlamEventKind.Impact:
                    AudioKit.Impact(e.intensity);
                    // Mathf.Lerp clamps intensity to 0..1. At intensity 0.5 this emits 14 dust and
                    // 7 sparks, shakes by 0.44 and squashes by 0.20; at 0 the spark count is 0 and
                    // Burst emits nothing.
                    Burst(_dust,  world, Mathf.RoundToInt(Mathf.Lerp(6f, 22f, e.intensity)));
                    Burst(_spark, world, Mathf.RoundToInt(Mathf.Lerp(0f, 14f, e.intensity)));
                    if (_rig != null) _rig.AddShake(Mathf.Lerp(0.18f, 0.70f, e.intensity));
                    SquashAt(world, 0.9f, Mathf.Lerp(0.12f, 0.28f, e.intensity));
                    break;
                case SlamEventKind.Flip:
                    AudioKit.Clack(e.intensity);
                    Burst(_pop, world, Mathf.RoundToInt(Mathf.Lerp(3f, 10f, e.intensity)));
                    if (_rig != null) _rig.AddShake(Mathf.Lerp(0.02f, 0.12f, e.intensity));
                    // Pog body indices start at 1, so body n is _pogs[n - 1]; index 0 and
                    // out-of-range indices still get the pop and shake but no squash.
                    if (e.body >= 1 && _pogs != null && e.body - 1 < _pogs.Count)
                        StartSquash(_pogs[e.body - 1], Mathf.Lerp(0.10f, 0.22f, e.intensity));
                    break;
                case SlamEventKind.Settle:
                    AudioKit.Settle();
                    Burst(_puff, world, 10);
                    break;
            }
        }

        public void Celebrate(bool win)
        {
            if (win)
            {
                AudioKit.Win();
                Burst(_confetti, _center + Vector3.up * 1.2f, 90);
                if (_rig != null) _rig.AddShake(0.35f);
            }
            else AudioKit.Lose();
        }

        void Burst(ParticleSystem ps, Vector3 worldPos, int count)
        {
            // Moving the emitter before each Emit is fine because the systems simulate in world
            // space, so particles from an earlier burst stay where they spawned.
            if (ps == null || count <= 0) return;
            ps.transform.position = worldPos;
            ps.Emit(count);
        }

        void SquashAt(Vector3 world, float radius, float amount)
        {
            // The slammer squashes at full amount whatever its distance; pogs squash only within
            // the radius, at 80 percent.
            if (_slammer != null) StartSquash(_slammer, amount);
            if (_pogs == null) return;
            // Comparing squared distances avoids a square root per pog; radius 0.9 is compared
            // against 0.81.
            float r2 = radius * radius;
            for (int i = 0; i < _pogs.Count; i++)
            {
                if (_pogs[i] == null) continue;
                if ((_pogs[i].position - world).sqrMagnitude <= r2)
                    StartSquash(_pogs[i], amount * 0.8f);
            }
        }

        /// <summary>Coroutine per body, keyed - a re-impact restarts instead of stacking.</summary>
        readonly Dictionary<Transform, Coroutine> _squashes = new Dictionary<Transform, Coroutine>();
        void StartSquash(Transform t, float amount)
        {
            if (t == null) return;
            // Stopping the running squash first keeps two coroutines from writing the same
            // localScale.
            if (_squashes.TryGetValue(t, out var c) && c != null) StopCoroutine(c);
            _squashes[t] = StartCoroutine(SquashRoutine(t, amount));
        }

        static System.Collections.IEnumerator SquashRoutine(Transform t, float amount)
        {
            // Scales are written as absolute values around (1,1,1), ending at exactly unit scale
            // rather than any scale the body had before.
            Vector3 baseScale = Vector3.one;
            // Widens X and Z and shortens Y by the same amount, never below 0.2 high; amount 0.2
            // gives (1.2, 0.8, 1.2).
            Vector3 squashed = new Vector3(1f + amount, Mathf.Max(0.2f, 1f - amount), 1f + amount);
            float t0 = 0f;
            // Quick in ...
            while (t0 < 0.05f)
            {
                if (t == null) yield break;
                t.localScale = Vector3.Lerp(baseScale, squashed, t0 / 0.05f);
                t0 += Time.deltaTime; yield return null;
            }
            // ... slower out.
            t0 = 0f;
            while (t0 < 0.16f)
            {
                if (t == null) yield break;
                // Ease-out k = 1 - (1 - k)^2: halfway through, at k 0.5, the body is already 75
                // percent of the way back.
                float k = t0 / 0.16f; k = 1f - (1f - k) * (1f - k);
                t.localScale = Vector3.Lerp(squashed, baseScale, k);
                t0 += Time.deltaTime; yield return null;
            }
            if (t != null) t.localScale = baseScale;
        }

        ParticleSystem MakePS(string name, Color color, float size, float speed, float life,
                              float gravity, bool coneUp)
        {
            var go = new GameObject("FX_" + name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right after creation; with playOnAwake off and a zero emission
            // rate, Emit is the only source of particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.startSize = size; main.startSpeed = speed; main.startLifetime = life;
            main.startColor = color; main.gravityModifier = gravity;
            main.playOnAwake = false; main.maxParticles = 400;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Spinning sparks/dust: each puff reads as a real burst, not a sprite in a line.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

            var em = ps.emission; em.rateOverTime = 0f;

            var shape = ps.shape; shape.enabled = true;
            if (coneUp)            // dust / puffs / confetti bloom out and up
            {
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 35f; shape.radius = 0.12f;
                // Rotating -90 degrees about X turns the cone's axis from local forward to up.
                shape.rotation = new Vector3(-90f, 0f, 0f);
            }
            else                   // sparks / pops radiate in every direction
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.12f;
            }

            // Fade out - a burst that pops off abruptly looked like a glitch.
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha stays full for the first 55 percent of a particle's life, then fades to zero;
            // the white colour keys leave the start colour unchanged.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(1f, 0.25f)));

            var rend = go.GetComponent<ParticleSystemRenderer>();
            var mat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")
                                   ?? Shader.Find("Sprites/Default"));
            mat.color = Color.white;
            rend.material = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sortingOrder = 50;
            return ps;
        }
    }
}
