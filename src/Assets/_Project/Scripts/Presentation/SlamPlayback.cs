/*
 * Replays a round that was already simulated and recorded. Play tears down the previous replay's
 * objects, builds one mesh object per recorded body and poses each at its first frame. Update
 * turns elapsed time into a fractional frame index and blends every body between the two
 * neighbouring frames. At the end it snaps every body to the last frame, stops, and raises
 * Finished once.
 */
using System;
using TorneRex.Gameplay;
using TorneRex.Sim;
using UnityEngine;

namespace TorneRex.Presentation
{
    /// <summary>
    /// Watches a round. The sim already simulated it (headless), so playback is just
    /// interpolation over the recorded transforms - the same numbers the real round
    /// produced, because it WAS the real round.
    /// </summary>
    public sealed class SlamPlayback : MonoBehaviour
    {
        /// <summary>
        /// Invoked once per replay, on the frame playback reaches the last recorded frame; never
        /// invoked if Play rejects the recording.
        /// </summary>
        public Action Finished;

        SlamRecording _rec;
        Vector3 _center;
        Transform[] _bodies;
        float _t;
        bool _playing;

        public void Play(SlamRecording rec, Vector3 worldCenter)
        {
            // Clear the previous replay's body objects so a new one doesn't stack on top.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                // Each child's materials are destroyed along with it, since the pog materials come
                // from MakeMat, a new instance per call.
                foreach (var m in transform.GetChild(i).GetComponent<MeshRenderer>().sharedMaterials) Destroy(m);
                Destroy(transform.GetChild(i).gameObject);
            }

            _rec = rec; _center = worldCenter; _t = 0f;
            // An empty or missing recording leaves playback stopped after the old bodies are
            // cleared, so Update does nothing and Finished never fires.
            _playing = rec != null && rec.frameCount > 0 && rec.bodies != null && rec.bodies.Count > 0;
            if (!_playing) return;

            _bodies = new Transform[_rec.bodies.Count];
            for (int b = 0; b < _rec.bodies.Count; b++)
            {
                var bt = _rec.bodies[b];
                var go = new GameObject(bt.isSlammer ? "PlaySlammer" : "PlayPog_" + b);
                go.transform.SetParent(transform, false);
                var mf = go.AddComponent<MeshFilter>();
                var mr = go.AddComponent<MeshRenderer>();
                if (bt.isSlammer)
                {
                    mf.sharedMesh = SlammerSkin.Mesh(64, bt.radius, bt.thickness);
                    mr.sharedMaterials = SlammerSkin.Materials(LitShader(), bt.frontColor);
                }
                else
                {
                    mf.sharedMesh = DiscMesh.Get(64, bt.radius, bt.thickness);
                    mr.sharedMaterials = new[] { MakeMat(bt.frontColor), MakeMat(bt.backColor) };
                }
                _bodies[b] = go.transform;

                // First frame immediately, so there's no one-frame pop at spawn.
                if (bt.pos.Count > 0)
                    go.transform.SetPositionAndRotation(_center + bt.pos[0], bt.rot[0]);
            }
        }

        void Update()
        {
            if (!_playing || _rec == null) return;
            _t += Time.deltaTime;
            // f is a fractional frame index: with hz 60 and 0.105 s elapsed, f is 6.3, so frames 6
            // and 7 are blended with weight 0.3.
            float f = _t * _rec.hz;
            int last = _rec.frameCount - 1;

            int i0 = Mathf.FloorToInt(f);
            // Testing i0 against last keeps i1 = i0 + 1 in range; a single-frame recording
            // finishes on the first Update.
            if (i0 >= last)
            {
                for (int b = 0; b < _bodies.Length; b++)
                {
                    var bt = _rec.bodies[b];
                    _bodies[b].SetPositionAndRotation(_center + bt.pos[last], bt.rot[last]);
                }
                _playing = false;
                Finished?.Invoke();
                return;
            }

            int i1 = i0 + 1;
            float a = f - i0;
            for (int b = 0; b < _bodies.Length; b++)
            {
                var bt = _rec.bodies[b];
                _bodies[b].SetPositionAndRotation(
                    _center + Vector3.Lerp(bt.pos[i0], bt.pos[i1], a),
                    Quaternion.Slerp(bt.rot[i0], bt.rot[i1], a));
            }
        }
        // URP/Lit, or a warned-about fallback when the build stripped it.
        static Shader LitShader()
        {
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null)
            {
                Debug.LogWarning("[TorneRex] URP/Lit not found in playback — using fallback (stripped on this platform?)");
                // Each Shader.Find in the chain is tried only when the one before it returned
                // null.
                sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Standard");
            }
            return sh;
        }

        /// <summary>A fresh material tinted to one face colour.</summary>
        static Material MakeMat(Color c)
        {
            var m = new Material(LitShader());
            m.SetColor("_BaseColor", c);
            // Setting both _BaseColor and _Color lets the tint apply under URP/Lit or under a
            // fallback shader that reads _Color.
            m.SetColor("_Color", c);
            return m;
        }
    }
}
