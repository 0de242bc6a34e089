/*
 * Runs as a headless simulation worker. At startup it takes a server URL and a shared secret from
 * environment variables, finds a GameConfig, and builds a MatchSimulator and a definition catalog
 * from that config. In normal mode two coroutines start: one fetches the server's catalog, and the
 * other loops, polling for a job. For each job it refreshes the catalog when the job names a newer
 * version, simulates the throw and posts the result before polling again. Two other environment
 * variables switch instead to a one-shot benchmark or a parameter sweep, each of which logs its
 * numbers and quits the application. _sim and _catalog are shared by all these paths, so both must
 * be built before any of them runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using TorneRex.Core;
using TorneRex.Data;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace TorneRex.Sim
{
    /// <summary>
    /// Headless sim worker. Polls the server's /worker/poll, runs each shot through
    /// MatchSimulator, and POSTs the result back. No rendering, no human input.
    /// </summary>
    public sealed class WorkerClient : MonoBehaviour
    {
        /// <summary>
        /// Base of every request path. At Start a non-empty TORNEREX_SERVER_URL replaces it,
        /// whereas workerSecret reads its environment variable only when it was left empty.
        /// </summary>
        public string serverUrl = "http://localhost:5099";
        public string workerSecret = "";
        /// <summary>
        /// Seconds to wait after a poll that returned no usable job; after a finished job the loop
        /// polls again with no wait.
        /// </summary>
        public float pollInterval = 0.3f;
        /// <summary>
        /// Gates only the per-job and catalog-loaded logs; warnings and errors print regardless.
        /// </summary>
        public bool logJobs = true;

        /// <summary>
        /// Optional inspector reference. When null at Start, it is taken from a SandboxController
        /// in the scene, then from GameConfigLoader.Load.
        /// </summary>
        public GameConfig config;

        MatchSimulator _sim;
        /// <summary>
        /// Starts as a catalog built from the local config. FetchCatalog replaces it, disposing the
        /// old one, once the server returns a non-empty catalog.
        /// </summary>
        PogCatalog _catalog;

        void Start()
        {
            // Headless box: 60 fps target, no vsync.
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;
            var envUrl = Environment.GetEnvironmentVariable("TORNEREX_SERVER_URL");
            if (!string.IsNullOrEmpty(envUrl)) serverUrl = envUrl;
            if (string.IsNullOrEmpty(workerSecret))
                workerSecret = Environment.GetEnvironmentVariable("TORNEREX_WORKER_SECRET") ?? "";

            // Fallback order is inspector value, then the scene's SandboxController, then the
            // loader; each step runs only if the previous one left config null.
            if (config == null)
            {
                var sandbox = FindAnyObjectByType<Gameplay.SandboxController>();
                if (sandbox != null) config = sandbox.config;
            }
            if (config == null) config = GameConfigLoader.Load();
            // Returning here leaves _sim and _catalog null and starts no coroutine, so the worker
            // stays idle.
            if (config == null) { Debug.LogError("[TorneRex][Worker] No GameConfig — cannot run."); return; }

            _sim = new MatchSimulator(config);
            // This config-built catalog serves jobs until a server catalog arrives and stays in
            // use if every fetch fails.
            _catalog = PogCatalog.FromGameConfig(config);

            // Benchmark mode: measure real on-box throughput to size the fleet, then exit.
            if (int.TryParse(Environment.GetEnvironmentVariable("TORNEREX_BENCH"), out var bench) && bench > 0)
            { RunBenchmark(bench); return; }
            // Geometry/threshold sweep mode.
            if (int.TryParse(Environment.GetEnvironmentVariable("TORNEREX_SWEEP"), out var sweep) && sweep > 0)
            { RunSweep(sweep); return; }

            Debug.Log($"[TorneRex][Worker] polling {serverUrl}/worker/poll every {pollInterval}s");
            // Both coroutines start together, so the first poll can finish before the first
            // catalog fetch; such a job resolves its ids against the config-built catalog.
            StartCoroutine(FetchCatalog());
            StartCoroutine(PollLoop());
        }

        /// <summary>
        /// Handles one job at a time. Each pass yields through the poll, the simulation and the
        /// result post in sequence, so jobs never overlap and a slow post delays the next poll.
        /// </summary>
        IEnumerator PollLoop()
        {
            while (true)
            {
                WireJob job = null;
                using (var req = new UnityWebRequest(serverUrl + "/worker/poll", "POST"))
                {
                    req.downloadHandler = new DownloadHandlerBuffer();
                    // The header is sent only when a secret is configured; the result post follows
                    // the same rule.
                    if (!string.IsNullOrEmpty(workerSecret)) req.SetRequestHeader("X-Worker-Secret", workerSecret);
                    yield return req.SendWebRequest();
                    // Only a 200 with a non-empty body is parsed. A 204, a transport error or an
                    // empty body leaves job null, and the loop waits pollInterval.
                    if (req.result == UnityWebRequest.Result.Success && req.responseCode == 200
                        && !string.IsNullOrEmpty(req.downloadHandler.text))
                    {
                        // 204 → no job; anything else malformed → also just idle.
                        try { job = JsonUtility.FromJson<WireJob>(req.downloadHandler.text); } catch { job = null; }
                    }
                }

                // A body that parses but lacks a jobId yields a null or empty id and is treated as
                // no job.
                if (job != null && !string.IsNullOrEmpty(job.jobId))
                {
                    // The fetch completes before RunJob, so a successful fetch means the job
                    // resolves against the newer catalog. If the fetch fails, the version stays
                    // old and the next such job tries again.
                    if (job.catalogVersion > _catalog.Version) yield return FetchCatalog();
                    var result = RunJob(job);
                    // A failed post is only logged by PostResult; the job is not retried, and the
                    // loop moves on to the next poll.
                    yield return PostResult(result);
                }
                else
                {
                    yield return new WaitForSeconds(pollInterval);
                }
            }
        }

        /// <summary>
        /// Replaces _catalog only when the response parses and yields at least one definition. An
        /// empty catalog or a parse exception keeps the current one.
        /// </summary>
        IEnumerator FetchCatalog()
        {
            using (var req = UnityWebRequest.Get(serverUrl + "/catalog"))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success && !string.IsNullOrEmpty(req.downloadHandler.text))
                {
                    try
                    {
                        var fetched = PogCatalog.FromCatalogData(JsonUtility.FromJson<CatalogData>(req.downloadHandler.text));
                        if (fetched.Defs.Count > 0)
                        {
                            // The old catalog's synthesized ScriptableObjects are released before
                            // its reference is dropped.
                            _catalog?.Dispose();
                            _catalog = fetched; // owns its synthesized ScriptableObjects
                            if (logJobs) Debug.Log($"[TorneRex][Worker] catalog v{_catalog.Version}, {_catalog.Defs.Count} defs");
                        }
                    }
                    catch (Exception e) { Debug.LogWarning("[TorneRex][Worker] catalog parse failed: " + e.Message); }
                }
                else
                    Debug.LogWarning($"[TorneRex][Worker] /catalog fetch failed ({req.responseCode}) — using fallback defs");
            }
        }

        /// <summary>Resolve job.defIds to definitions. Empty → null (default composition); unknown ids → fallback def.</summary>
        IReadOnlyList<PogDefinition> ResolveComposition(WireJob job)
        {
            // A null return tells RunTurn to use its default composition rather than an explicit
            // list.
            if (job.defIds == null || job.defIds.Length == 0) return null;
            // The fallback is the catalog's "common" def, else the first entry of config.pogPool.
            // For example, defIds ["a","zzz"] with "zzz" unknown resolves to [a, common].
            var fallback = _catalog.Get("common") ?? (config.pogPool != null && config.pogPool.Count > 0 ? config.pogPool[0] : null);
            // With no fallback at all, the whole job uses the default composition instead of a
            // partial list.
            if (fallback == null) return null;
            // The result keeps the order and length of defIds; unknown ids occupy their slot with
            // the fallback.
            var list = new List<PogDefinition>(job.defIds.Length);
            foreach (var id in job.defIds)
            {
                var d = _catalog.Get(id);
                if (d == null)
                {
                    Debug.LogWarning($"[TorneRex][Worker] def '{id}' not in catalog — using fallback");
                    d = fallback;
                }
                list.Add(d);
            }
            return list;
        }

        // =====================================================================
        // Benchmark — how fast can one box run this sim (and serialize the result)?
        // =====================================================================
        void RunBenchmark(int iters)
        {
            // Index is floor(p·n) clamped into range. For n = 10, p = 0.5 picks index 5 (the upper
            // middle) and p = 0.95 picks index 9, the maximum. Both helpers need a non-empty list,
            // which holds because iters is above zero.
            static double Pct(List<double> sorted, double p) => sorted[Mathf.Clamp((int)(p * sorted.Count), 0, sorted.Count - 1)];
            static double Mean(List<double> xs) { double s = 0; foreach (var x in xs) s += x; return s / xs.Count; }

            // Stack size passed to every RunTurn, 12 unless TORNEREX_BENCH_COUNT holds a positive
            // integer.
            int count = 12;
            if (int.TryParse(Environment.GetEnvironmentVariable("TORNEREX_BENCH_COUNT"), out var c) && c > 0) count = c;
            float launchHeight = config.throwTuning != null ? config.throwTuning.launchHeight : 5f;
            // launchAngleDeg from the throw tuning.
            float angle = config.throwTuning != null ? config.throwTuning.launchAngleDeg : 55f;
            // Every benchmark throw is the same: it starts 2 above launchHeight and 2.2 back along
            // -z, aims at +z and uses full power, with only the seed varying. With the default
            // launchHeight of 5 the point is (0, 7, -2.2).
            ThrowSpec Mk(int seed) => new ThrowSpec
            {
                launchPoint = Vector3.up * (launchHeight + 2f) + Vector3.back * 2.2f,
                aimDir = new Vector3(0f, 0f, 1f), power = 1f, launchAngleDeg = angle,
                clickOffset = Vector2.zero, curlInput = 0f, spinIsHorizontal = false, rngSeed = seed,
            };

            // Up to five untimed warm-up runs, seeded from 9000, come before any measurement.
            for (int i = 0, warm = Mathf.Min(5, iters); i < warm; i++) _sim.RunTurn(9000 + i, Mk(9000 + i), count);

            var simMs = new List<double>(iters);
            var serMs = new List<double>(iters);
            long totalSteps = 0, totalWon = 0;
            var sw = new Stopwatch();
            // Simulation and serialization are timed separately for each iteration so that each
            // can be reported on its own.
            for (int i = 0; i < iters; i++)
            {
                int seed = 1 + i;
                var spec = Mk(seed);
                sw.Restart();
                var r = _sim.RunTurn(seed, spec, count);
                sw.Stop();
                simMs.Add(sw.Elapsed.TotalMilliseconds);
                totalSteps += r.settleSteps;
                totalWon += r.wonCount;

                sw.Restart();
                var _ = JsonUtility.ToJson(r.recording); // the same serialization the worker does per job
                sw.Stop();
                serMs.Add(sw.Elapsed.TotalMilliseconds);
            }
            // Sorting is required because Pct indexes by rank and the log reads min and max from
            // the ends.
            simMs.Sort(); serMs.Sort();
            double simMean = Mean(simMs), serMean = Mean(serMs);
            // Sum of two medians. For example, a 4 ms sim median plus a 1 ms serialize median
            // gives 5 ms, which logs as ~200 jobs/sec.
            double perJobMs = Pct(simMs, 0.5) + Pct(serMs, 0.5); // typical sim + serialize, one core
            Debug.Log($"[TorneRex][Bench] cores={SystemInfo.processorCount} cpu='{SystemInfo.processorType}' mem={SystemInfo.systemMemorySize}MB");
            Debug.Log($"[TorneRex][Bench] count={count} iters={iters} avgSettleSteps={totalSteps / (double)iters:F0} avgWon={totalWon / (double)iters:F1}");
            // The sims/sec figure uses the mean, while the per-job line below uses medians, so the
            // two rates can differ.
            Debug.Log($"[TorneRex][Bench] RunTurn ms: min={simMs[0]:F2} p50={Pct(simMs, .5):F2} mean={simMean:F2} p95={Pct(simMs, .95):F2} max={simMs[^1]:F2}  -> {1000.0 / simMean:F1} sims/sec/core");
            Debug.Log($"[TorneRex][Bench] serialize ms: p50={Pct(serMs, .5):F2} mean={serMean:F2}");
            Debug.Log($"[TorneRex][Bench] per-job p50={perJobMs:F2}ms -> ~{1000.0 / perJobMs:F1} jobs/sec per worker (1 core)");
            // Benchmark mode exits with code 0 instead of entering the poll loop.
            Application.Quit(0);
        }

        // =====================================================================
        // Geometry/threshold sweep (TORNEREX_SWEEP=n seeds/bucket).
        //
        // Sweeps (tilt × power × offset) × stack size, counts how many pogs flip,
        // and reports the best geometry per stack.
        // TORNEREX_FT_* env overrides of FlipTuning fields make this a threshold matrix.
        // =====================================================================
        static bool EnvF(string key, ref float v)
        {
            // Leaves v untouched and returns false when the variable is unset or unparsable.
            // Invariant culture makes "0.5" parse the same under any system locale.
            var s = Environment.GetEnvironmentVariable(key);
            if (!string.IsNullOrEmpty(s) && float.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var f)) { v = f; return true; }
            return false;
        }

        static float[] EnvFloats(string key, float[] def)
        {
            var s = Environment.GetEnvironmentVariable(key);
            if (string.IsNullOrEmpty(s)) return def;
            // Comma-separated list. Entries that fail to parse are dropped, so "0, x, 0.4" gives
            // [0, 0.4]; if none parse, def is returned.
            var parts = s.Split(',');
            var list = new List<float>();
            foreach (var p in parts)
                if (float.TryParse(p.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var f)) list.Add(f);
            return list.Count > 0 ? list.ToArray() : def;
        }

        static int[] EnvInts(string key, int[] def)
        {
            // A null default lets this detect "nothing usable" and return the int default. Values
            // are rounded, so "8,12.6" becomes [8, 13].
            var f = EnvFloats(key, null);
            if (f == null) return def;
            var o = new int[f.Length];
            for (int i = 0; i < f.Length; i++) o[i] = Mathf.RoundToInt(f[i]);
            return o;
        }

        void RunSweep(int seedsPerBucket)
        {
            // The overrides below write into the config's FlipTuning object itself; when
            // flipTuning is null, no override applies.
            var ft = config.flipTuning;
            if (ft != null)
            {
                EnvF("TORNEREX_FT_THRESHOLD", ref ft.flipThreshold);
                EnvF("TORNEREX_FT_TORQUE", ref ft.torqueWeight);
                EnvF("TORNEREX_FT_ENERGY", ref ft.energyWeight);
                EnvF("TORNEREX_FT_LEVER", ref ft.leverWeight);
                EnvF("TORNEREX_FT_SUPPORT", ref ft.supportFactorPerCover);
            }
            _sim = new MatchSimulator(config); // rebuild with the overridden FlipTuning
            float launchHeight = config.throwTuning != null ? config.throwTuning.launchHeight : 5f;
            // Axes overridable via env too.
            var counts = EnvInts("TORNEREX_SWEEP_COUNTS", new[] { 8, 12, 20 });
            var tilts = EnvFloats("TORNEREX_SWEEP_TILTS", new[] { 0f, 30f, 60f, 80f });
            var powers = EnvFloats("TORNEREX_SWEEP_POWERS", new[] { 0.5f, 0.75f, 1f });
            var offsets = EnvFloats("TORNEREX_SWEEP_OFFSETS", new[] { 0f, 0.2f, 0.4f });
            // thr logs as empty when the config has no FlipTuning.
            Debug.Log($"[TorneRex][Matrix] seeds/bucket={seedsPerBucket} counts=[{string.Join(",", counts)}] tilts=[{string.Join(",", tilts)}] powers=[{string.Join(",", powers)}] offsets=[{string.Join(",", offsets)}] thr={ft?.flipThreshold}");

            foreach (var count in counts)
            {
                Debug.Log($"[TorneRex][Matrix] === STACK {count} ===");
                // best starts at 0 and needs a strictly higher percentage to change, so a stack
                // where no bucket flips anything reports "(none)".
                double best = 0; string bestDesc = "(none)";
                foreach (var tilt in tilts)
                    foreach (var pwr in powers)
                        foreach (var off in offsets)
                        {
                            // Per-bucket tallies: total won, seeds that flipped nothing, and the
                            // largest single result.
                            long won = 0, zero = 0; int maxBucket = 0;
                            for (int s = 0; s < seedsPerBucket; s++)
                            {
                                // Every bucket reuses seeds 1..seedsPerBucket, so buckets differ
                                // only in tilt, power and offset.
                                int seed = 1 + s;
                                // Launches from above the origin, shifted along x by the offset,
                                // at a 0° launch angle, with the slammer tilt as the varied axis.
                                var spec = new ThrowSpec
                                {
                                    launchPoint = Vector3.up * (launchHeight + 2f) + new Vector3(off, 0f, 0f),
                                    aimDir = Vector3.forward, power = pwr, launchAngleDeg = 0f,
                                    clickOffset = Vector2.zero, curlInput = 0f, spinIsHorizontal = false,
                                    slammerTiltDeg = tilt, rngSeed = seed,
                                };
                                var r = _sim.RunTurn(seed, spec, count);
                                won += r.wonCount;
                                if (r.wonCount == 0) zero++;
                                if (r.wonCount > maxBucket) maxBucket = r.wonCount;
                            }
                            double avg = (double)won / seedsPerBucket;
                            // Share of the stack flipped. For example, 30 won over 10 seeds on a
                            // 12-stack gives avg 3, which is 25%.
                            double pct = 100.0 * avg / count;
                            // Strict comparison keeps the first bucket on ties.
                            if (pct > best) { best = pct; bestDesc = $"tilt={tilt:F0} pw={pwr:F2} off={off:F2}"; }
                            Debug.Log($"[TorneRex][Matrix] stack={count} tilt={tilt,2:F0} pw={pwr:F2} off={off:F2} -> won={avg:F2} ({pct:F0}% of {count}) max={maxBucket} zero%={100.0 * zero / seedsPerBucket:F0}");
                        }
                Debug.Log($"[TorneRex][Matrix] STACK {count} BEST: {bestDesc} -> {best:F0}% flipped");
            }
            Debug.Log("[TorneRex][Matrix] done");
            Application.Quit(0);
        }

        /// <summary>
        /// Turns one wire job into a ThrowSpec, resolves its pog composition and slammer, runs a
        /// single turn and packs the outcome for posting.
        /// </summary>
        WireResult RunJob(WireJob job)
        {
            float launchHeight = config.throwTuning != null ? config.throwTuning.launchHeight : 5f;
            // All fields except launchPoint are copied from the job as they are. With launchHeight
            // 5, a zero point in the job becomes (0, 7, 0).
            var spec = new ThrowSpec
            {
                // (0,0,0) is the "unset by job creator" sentinel; default to 2 above the launch height.
                launchPoint = job.input.lpx == 0f && job.input.lpy == 0f && job.input.lpz == 0f
                    ? Vector3.up * (launchHeight + 2f)
                    : new Vector3(job.input.lpx, job.input.lpy, job.input.lpz),
                aimDir = new Vector3(job.input.adx, job.input.ady, job.input.adz),
                power = job.input.power,
                launchAngleDeg = job.input.angleDeg,
                clickOffset = new Vector2(job.input.coffx, job.input.coffy),
                curlInput = job.input.curl,
                spinIsHorizontal = job.input.spinHorizontal,
                slammerTiltDeg = job.input.tilt,
                rngSeed = job.seed,
            };
            var comp = ResolveComposition(job);
            // When this is null the log shows "default", and RunTurn receives no slammer override.
            var slammer = _catalog.GetSlammer(job.slammerDefId);
            // The job seed is used both as the turn seed and as the throw's rngSeed.
            var r = _sim.RunTurn(job.seed, spec, job.count, composition: comp, slammerOverride: slammer);

            // Substring(0, 8) requires a jobId of at least eight characters whenever logJobs is
            // on.
            if (logJobs)
                Debug.Log($"[TorneRex][Worker] job {job.jobId.Substring(0, 8)} count={job.count} comp={(comp != null ? comp.Count : 0)} slammer={(slammer != null ? job.slammerDefId : "default")} -> won {r.wonCount} commits {r.commits} hash {r.finalHash:X8}");

            // A null wonIndices becomes an empty array. The hash becomes exactly eight uppercase
            // hex digits, and the recording is nested as a JSON string inside the JSON result.
            return new WireResult
            {
                jobId = job.jobId,
                wonIndices = r.wonIndices != null ? r.wonIndices.ToArray() : new int[0],
                commits = r.commits,
                settleSteps = r.settleSteps,
                finalHashHex = r.finalHash.ToString("X8"),
                recordingJson = JsonUtility.ToJson(r.recording),
            };
        }

        /// <summary>
        /// Sends the result as UTF-8 JSON. Any transport error or status of 300 or above is logged
        /// as a failure, with no retry.
        /// </summary>
        IEnumerator PostResult(WireResult r)
        {
            var json = JsonUtility.ToJson(r);
            using (var req = new UnityWebRequest(serverUrl + "/worker/result", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                if (!string.IsNullOrEmpty(workerSecret)) req.SetRequestHeader("X-Worker-Secret", workerSecret);
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success || req.responseCode >= 300)
                    Debug.LogWarning($"[TorneRex][Worker] result post failed ({req.responseCode}) for job {r.jobId}");
            }
        }
    }
}
