using System;
using UnityEngine;

namespace TorneRex.Core
{
    /// <summary>Launch parameters for one gameplay round. Values are sim-space.</summary>
    [Serializable]
    public struct ThrowSpec
    {
        public Vector3 launchPoint;
        public Vector3 aimDir;
        public float power;
        public float launchAngleDeg;
        public Vector2 clickOffset;
        public float curlInput;
        /// <summary>true = horizontal back/side axis; false = vertical flat curl.</summary>
        public bool spinIsHorizontal;
        public float slammerTiltDeg;
        public int rngSeed;
        /// <summary>
        /// Each read returns a new struct, so changing one copy never alters the defaults.
        /// </summary>
        public static ThrowSpec Default => new()
        {
            launchPoint = Vector3.zero, aimDir = Vector3.forward, power = 0.5f, launchAngleDeg = 55f,
            clickOffset = Vector2.zero, curlInput = 0f, spinIsHorizontal = false, slammerTiltDeg = 0f, rngSeed = 0,
        };
    }

    /// <summary>Rest-detection constants.</summary>
    [Serializable]
    public struct RestThresholds
    {
        public float linearSqrEpsilon;    // sim-units²/s²  (~0.04 m/s)
        public float angularSqrEpsilon;   // (rad/s)²       (~0.25 rad/s)
        public int holdSteps;
        public float displacementEpsilon; // sim units
        public float timeoutSeconds;

        /// <summary>
        /// The thresholds are squared so speeds can be compared with sqrMagnitude and no square
        /// root: 0.04² = 0.0016 and 0.25² = 0.0625.
        /// </summary>
        public static RestThresholds Default => new()
        {
            linearSqrEpsilon = 0.0016f,
            angularSqrEpsilon = 0.0625f,
            holdSteps = 12,
            displacementEpsilon = 0.003f,
            timeoutSeconds = 4f,
        };
    }

    /// <summary>Which face of a pog points up (Side = on edge, inside the dead zone).</summary>
    public enum PogFaceState
    {
        FaceUp,
        FaceDown,
        Side,
    }
}
