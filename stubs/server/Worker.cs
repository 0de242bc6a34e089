// Server stand-in: the sim worker's paths — each throw waits as a WireJob until a worker polls for it
// (POST /worker/poll, 204 when none waits) and posts its WireResult back (POST /worker/result).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public sealed partial class State
    {
        readonly LinkedList<WireJob> _jobs = new LinkedList<WireJob>();
        readonly Dictionary<string, TaskCompletionSource<WireResult>> _pendingJobs = new Dictionary<string, TaskCompletionSource<WireResult>>();

        /// <summary>Queues the job for a worker and waits for its result; null when no worker answered in time.</summary>
        public async Task<WireResult> RunJob(WireJob job, TimeSpan wait)
        {
            var done = new TaskCompletionSource<WireResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Gate) { _jobs.AddLast(job); _pendingJobs[job.jobId] = done; }
            await Task.WhenAny(done.Task, Task.Delay(wait));
            lock (Gate) { _jobs.Remove(job); _pendingJobs.Remove(job.jobId); }
            return done.Task.IsCompleted ? done.Task.Result : null;
        }

        public WireJob TakeJob()
        {
            lock (Gate)
            {
                var first = _jobs.First;
                if (first == null) return null;
                _jobs.RemoveFirst();
                return first.Value;
            }
        }

        public bool CompleteJob(WireResult r)
        {
            TaskCompletionSource<WireResult> done;
            lock (Gate) if (r.jobId == null || !_pendingJobs.TryGetValue(r.jobId, out done)) return false;
            return done.TrySetResult(r);
        }
    }

    public static class WorkerPaths
    {
        [Serializable] public class ResultAck { public bool accepted; }

        public static void Map(WebApplication app)
        {
            app.MapPost("/worker/poll", (State st) =>
            {
                var job = st.TakeJob();
                return job == null ? Results.StatusCode(204) : State.Json(job);
            });

            app.MapPost("/worker/result", async (HttpContext ctx, State st) =>
                State.Json(new ResultAck { accepted = st.CompleteJob(await State.Body<WireResult>(ctx)) }));
        }
    }
}
