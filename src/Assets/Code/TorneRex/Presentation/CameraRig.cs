/*
 * Places the camera on an orbit around a target point every LateUpdate, using yaw, clamped pitch
 * and a distance that eases toward a zoom target. The Add methods only change yaw, pitch, the zoom
 * target or a trauma value, and LateUpdate turns these into the camera's transform. Shake adds
 * Perlin-noise position and roll offsets scaled by trauma squared, and trauma drains at a steady
 * rate over time.
 */
using UnityEngine;

namespace TorneRex.Presentation
{
    /// <summary>
    /// Gameplay camera: yaw about the cap board, clamped pitch + zoom, and additive trauma shake.
    /// Camera concern only — it reads the board's Transform and writes the camera's own Transform.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class CameraRig : MonoBehaviour
    {
        /// <summary>
        /// May be null; the focus is then the world origin plus targetOffset.
        /// </summary>
        public Transform target;                 // the cap board
        public Vector3 targetOffset = new(0f, 0.5f, 0f);

        [Header("Orbit")]
        public float yaw;                        // degrees about world up
        /// <summary>
        /// The Range attribute only limits the inspector; LateUpdate still clamps to minPitch and
        /// maxPitch, 12–88 by default.
        /// </summary>
        [Range(10f, 89f)] public float pitch = 55f;
        [Min(1f)] public float distance = 8f;

        [Header("Limits")]
        public float minPitch = 12f, maxPitch = 88f;
        public float minDistance = 3f, maxDistance = 25f;

        [Header("Shake (additive, trauma-based — fired by SlamFx on impacts/flips)")]
        public float shakeMaxPos = 0.3f;
        public float shakeMaxRot = 2.2f;
        public float shakeDecay = 1.9f;
        public float shakeFreq = 26f;
        /// <summary>
        /// Fixed base for the three Perlin rows, so the x, y and roll noise use rows offset by 0,
        /// 5.1 and 9.7 and differ from each other.
        /// </summary>
        private float _seed = 11.37f;

        [Header("Zoom smoothing")]
        public float zoomSmoothTime = 0.12f;
        /// <summary>
        /// AddZoom and LateUpdate both seed this from distance when it is negative, so whichever
        /// runs first initialises it.
        /// </summary>
        private float _targetDistance = -1f;    // where zoom is heading (< 0 = uninitialised sentinel)
        private float _zoomVel;                 // SmoothDamp velocity (ref)

        private float _trauma;

        public void AddYaw(float deltaDeg) => yaw += deltaDeg;
        public void AddPitch(float deltaDeg) => pitch = Mathf.Clamp(pitch + deltaDeg, minPitch, maxPitch);
        public void AddZoom(float deltaUnits)
        {
            // Zoom smoothing: re-target here, then LateUpdate eases with SmoothDamp.
            if (_targetDistance < 0f) _targetDistance = distance;   // init sentinel
            // The target is clamped, not the step, e.g. from 8 with AddZoom(20) it stops at 25.
            _targetDistance = Mathf.Clamp(_targetDistance + deltaUnits, minDistance, maxDistance);
        }
        /// <summary>
        /// Trauma caps at 1, so repeated hits saturate rather than grow.
        /// </summary>
        public void AddShake(float amount) => _trauma = Mathf.Clamp01(_trauma + amount);

        private void LateUpdate()
        {
            pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
            if (_targetDistance < 0f) _targetDistance = distance;   // init sentinel
            _targetDistance = Mathf.Clamp(_targetDistance, minDistance, maxDistance);
            distance = Mathf.SmoothDamp(distance, _targetDistance, ref _zoomVel, Mathf.Max(0f, zoomSmoothTime));
            distance = Mathf.Clamp(distance, minDistance, maxDistance);
            Vector3 focus = (target ? target.position : Vector3.zero) + targetOffset;
            Quaternion orbit = Quaternion.Euler(pitch, yaw, 0f);
            // Backing off along the rotated forward axis puts the camera behind and above the
            // focus while it faces it, e.g. pitch 55 looks down at 55 degrees.
            Vector3 pos = focus - orbit * Vector3.forward * distance;

            if (_trauma > 0f)
            {
                // Squaring makes small trauma nearly still, e.g. trauma 0.5 gives at most 0.075
                // units of offset and 0.55 degrees of roll.
                float s = _trauma * _trauma;
                float t = Time.time * shakeFreq;
                // Perlin output in 0–1 is remapped to about −1 to 1, so the shake swings both
                // ways.
                float nx = (Mathf.PerlinNoise(_seed, t) - 0.5f) * 2f;
                float ny = (Mathf.PerlinNoise(_seed + 5.1f, t) - 0.5f) * 2f;
                float nr = (Mathf.PerlinNoise(_seed + 9.7f, t) - 0.5f) * 2f;
                // The right and up axes come from last frame's pose, because the transform is only
                // written below.
                pos += (transform.right * nx + transform.up * ny) * (shakeMaxPos * s);
                orbit *= Quaternion.Euler(0f, 0f, nr * shakeMaxRot * s);
                // Linear drain, e.g. full trauma at decay 1.9 fades out in about 0.53 s.
                _trauma = Mathf.Max(0f, _trauma - shakeDecay * Time.deltaTime);
            }

            transform.SetPositionAndRotation(pos, orbit);
        }
    }
}
