/*
 * Plays 2D sound effects and looping music from clips loaded by name out of Resources under
 * "Audio/", creating its audio objects lazily on first use. Each play call runs Ensure, which
 * builds one scene-surviving GameObject holding a rotating pool of twelve one-shot sources and a
 * separate looping music source, then calls GameSettings.Apply. Clips are cached by name, and a
 * missing clip makes the call return silently. The named accent methods turn an intensity, or
 * nothing, into fixed volume and pitch ranges before calling PlaySfx.
 */
using System.Collections.Generic;
using UnityEngine;
using TorneRex.Data;

namespace TorneRex.Presentation
{
    /// <summary>
    /// Placeholder sound layer (clips are swapped here, not at call sites).
    /// SFX are loaded from Resources/Audio/. Missing clip = silent no-op. One-shot volume is
    /// clamped to at most 1; player volume settings are applied via GameSettings.
    /// </summary>
    public static class AudioKit
    {
        /// <summary>
        /// Null results are stored too, but Load only trusts non-null entries, so a missing clip is
        /// looked up again on every call.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clips = new();
        private static GameObject _root;
        private static AudioSource[] _pool;
        /// <summary>
        /// Round-robin index into _pool; it wraps back to 0 after index 11.
        /// </summary>
        private static int _next;
        private const int PoolSize = 12;
        private static AudioSource _music;

        private static void Ensure()
        {
            // The root is the single built flag, so pool, music source and the settings call are
            // set up together exactly once while the root exists.
            if (_root != null) return;
            _root = new GameObject("TorneRex.AudioKit");
            Object.DontDestroyOnLoad(_root);
            _pool = new AudioSource[PoolSize];
            for (int i = 0; i < PoolSize; i++)
            {
                var s = _root.AddComponent<AudioSource>();
                s.playOnAwake = false; s.spatialBlend = 0f;   // 2D UI/SFX
                _pool[i] = s;
            }
            _music = _root.AddComponent<AudioSource>();
            _music.playOnAwake = false; _music.loop = true; _music.spatialBlend = 0f;
            GameSettings.Apply();
        }

        private static AudioClip Load(string name)
        {
            // A cached null falls through to Resources.Load again.
            if (_clips.TryGetValue(name, out var c) && c != null) return c;
            c = Resources.Load<AudioClip>("Audio/" + name);
            _clips[name] = c;
            return c;
        }

        /// <summary>One-shot SFX. Volume clamped ≤1 globally; silent no-op if the clip is missing.</summary>
        public static void PlaySfx(string name, float vol = 1f, float pitch = 1f)
        {
            Ensure();
            var clip = Load(name);
            if (clip == null) return;
            // Pitch is set per source, so rotating through 12 sources lets recent sounds keep
            // their own pitch, e.g. the 13th call reuses source 0.
            var src = _pool[_next]; _next = (_next + 1) % _pool.Length;
            // Out-of-range pitch is pulled into 0.3–3, e.g. 5 becomes 3.
            src.pitch = Mathf.Clamp(pitch, 0.3f, 3f);
            src.PlayOneShot(clip, Mathf.Clamp01(vol));
        }

        public static void PlayMusic(string name, float vol = 0.45f)
        {
            Ensure();
            var clip = Load(name);
            if (clip == null) return;
            // The same clip already playing only takes the new volume and does not restart.
            if (_music.clip == clip && _music.isPlaying) { _music.volume = vol; return; }
            _music.clip = clip; _music.volume = vol; _music.Play();
        }
        /// <summary>
        /// This does not call Ensure, so stopping before any music was played does nothing.
        /// </summary>
        public static void StopMusic() { if (_music != null) _music.Stop(); }

        // Named accents — used instead of raw clip names.
        public static void Click() => PlaySfx("ui_click", 0.5f, Random.Range(0.97f, 1.03f));
        /// <summary>
        /// Lerp clamps i to 0–1, so i = 0.5 gives volume 0.55 and i = 2 gives 0.8.
        /// </summary>
        public static void Whoosh(float i = 1f) => PlaySfx("whoosh", Mathf.Lerp(0.3f, 0.8f, i), Random.Range(0.95f, 1.06f));
        /// <summary>
        /// Harder hits are louder and lower, e.g. i = 0.5 gives volume 0.725 and pitch 0.975, and i
        /// = 1 gives 1 and 0.8.
        /// </summary>
        public static void Impact(float i) => PlaySfx("impact", Mathf.Lerp(0.45f, 1f, i), Mathf.Lerp(1.15f, 0.8f, Mathf.Clamp01(i)));
        public static void Clack(float i) => PlaySfx("clack", Mathf.Lerp(0.3f, 0.85f, i), Random.Range(0.9f, 1.18f));
        public static void Settle() => PlaySfx("settle", 0.6f, Random.Range(0.95f, 1.05f));
        public static void Win() => PlaySfx("win", 0.85f);
        public static void Lose() => PlaySfx("lose", 0.7f);
        public static void Notify() => PlaySfx("notify", 0.55f);
        public static void Success() => PlaySfx("success", 0.5f);
        public static void Error() => PlaySfx("error", 0.55f);
    }
}
