/*
 * Serializable shapes for a throw job: the throw input, a job carrying seed, count, pog def ids,
 * slammer def id and catalogVersion, and a result carrying won indices, step counts, a hex hash
 * and recording JSON.
 */
using System;
using TorneRex.Data;
using UnityEngine;

namespace TorneRex.Sim
{
    [Serializable] public class WireThrowInput
    {
        public float power, angleDeg, adx, ady, adz, coffx, coffy, curl;
        public float lpx, lpy, lpz;
        public bool spinHorizontal;
        public float tilt;
    }

    [Serializable] public class WireJob
    {
        public string jobId;
        public int seed, count;
        public WireThrowInput input;
        public string[] defIds;
        public string slammerDefId;
        public int catalogVersion;
    }

    [Serializable] public class WireResult
    {
        public string jobId;
        public int[] wonIndices;
        public int commits, settleSteps;
        public string finalHashHex;
        public string recordingJson;
    }
}
