// Stand-in for the host application (Maps / Perseus): the acquisition job director (the host's job queue).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data.Job;
using Maps.Plugins.Data;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Runs one job at a time on the first registered engine that can serve it; a job whose CanBeStarted is false is
    /// not started but stopped. A preempted job runs ahead of the queue (IsPreempting true while it runs and until
    /// the next job starts; Completed is raised when it completes); queued jobs run in order.
    /// Every event is kept in Records and passed to Recorded.
    /// </summary>
    public class JobDirector : Recorder, IAcquisitionJobDirector
    {
        private readonly object sync = new object();
        private readonly List<IJobEngine> engines = new List<IJobEngine>();
        private readonly LinkedList<Entry> queue = new LinkedList<Entry>();
        private IJob currentJob;
        private IJobEngine currentEngine;
        private bool currentJobEnded;
        private bool isPreempting;
        private bool busy;
        private Exception lastError;

        public event EventHandler Completed;
        public event EventHandler<JobEventArgs> JobCompleted;
        public event EventHandler<JobEventArgs> JobStopped;
        public event EventHandler<JobEventArgs> JobDequeued;
        public event EventHandler CurrentJobChanged;

        public IJob CurrentJob
        {
            get { lock (sync) { return currentJob; } }
        }

        public bool IsPreempting
        {
            get { lock (sync) { return isPreempting; } }
        }

        /// <summary>Message of the last error an engine reported (null when none).</summary>
        public string LastErrorMessage { get; private set; }

        public void RegisterEngine(IJobEngine engine)
        {
            lock (sync)
            {
                if (engines.Contains(engine)) return;
                engines.Add(engine);
            }

            engine.Completed += Engine_Completed;
            engine.Stopped += Engine_Stopped;
            engine.Error += Engine_Error;
            engine.Warning += Engine_Warning;
            Record($"Engine registered: {engine.GetType().Name} {engine.EngineGuid}");
        }

        /// <summary>Runs the job now, ahead of the queue (after the running job, if one runs).</summary>
        public void PreemptJob(IJob job)
        {
            Add(job, true);
        }

        /// <summary>Appends the job to the queue; it runs when the director is idle.</summary>
        public void QueueJob(IJob job)
        {
            Add(job, false);
        }

        /// <summary>Waits until no job runs and the queue is empty; false on timeout.</summary>
        public bool WaitUntilIdle(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            lock (sync)
            {
                while (busy)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(sync, left))
                    {
                        return !busy;
                    }
                }

                return true;
            }
        }

        private void Add(IJob job, bool preempt)
        {
            Record((preempt ? "Job preempted: " : "Job queued: ") + Name(job));
            bool startNow;
            lock (sync)
            {
                var entry = new Entry(job, preempt);
                if (preempt)
                {
                    queue.AddFirst(entry);
                }
                else
                {
                    queue.AddLast(entry);
                }

                startNow = !busy;
                busy = true;
            }

            if (startNow)
            {
                StartNext();
            }
        }

        private void StartNext()
        {
            Entry entry;
            IJobEngine engine;
            lock (sync)
            {
                if (queue.Count == 0)
                {
                    busy = false;
                    Monitor.PulseAll(sync);
                    return;
                }

                entry = queue.First.Value;
                queue.RemoveFirst();
                engine = engines.FirstOrDefault(e => e.CanServeJob(entry.Job));
                currentJob = entry.Job;
                currentEngine = engine;
                currentJobEnded = false;
                isPreempting = entry.Preempt;
            }

            var job = entry.Job;
            if (job is JobBase parameters && !parameters.CanBeStarted)
            {
                Record($"Job cannot be started: {Name(job)}: {parameters.ErrorMessage}");
                EndJob(job, false);
                return;
            }

            Record($"Job started: {Name(job)}{(entry.Preempt ? " (preempting)" : string.Empty)}");
            Raise("CurrentJobChanged", () => CurrentJobChanged?.Invoke(this, EventArgs.Empty));

            if (engine == null)
            {
                Record($"No engine can serve {Name(job)}");
                EndJob(job, false);
                return;
            }

            try
            {
                engine.Start(job);
            }
            catch (Exception ex)
            {
                Record($"Engine failed to start {Name(job)}: {ex.Message}");
                EndJob(job, false);
                return;
            }

            bool notStarted;
            lock (sync)
            {
                notStarted = currentJob == job && !currentJobEnded && engine.CurrentJob != job;
            }

            if (notStarted)
            {
                Record($"Engine did not start {Name(job)}");
                EndJob(job, false);
            }
        }

        private void Engine_Completed(object sender, EventArgs e)
        {
            var job = JobOf(sender);
            if (job == null)
            {
                Record("Engine reported completion with no job running");
                return;
            }

            EndJob(job, true);
        }

        private void Engine_Stopped(object sender, EventArgs e)
        {
            var job = JobOf(sender);
            if (job == null)
            {
                Record("Engine reported a stop with no job running");
                return;
            }

            EndJob(job, false);
        }

        private void Engine_Error(object sender, JobErrorEventArgs e)
        {
            var message = e.Exception?.Message ?? "(no exception)";
            IJob job;
            bool repeated;
            lock (sync)
            {
                // The engine may report one failure twice (from the job's final state and from its thread):
                // the second one names the same exception or one wrapping it, and is only recorded.
                repeated = lastError != null && e.Exception != null && (Wraps(e.Exception, lastError) || Wraps(lastError, e.Exception));
                job = repeated ? null : JobOfLocked(sender);
                if (job != null)
                {
                    lastError = e.Exception;
                }
            }

            LastErrorMessage = message;
            var where = job != null ? " in " + Name(job) : repeated ? " (repeat of the last failure)" : " (no job of this engine running)";
            Record($"Error{where}: {message} (IsError={e.IsError}, SkipJob={e.SkipJob})");
            if (job != null)
            {
                EndJob(job, false);
            }
        }

        private void Engine_Warning(object sender, WarningEventArgs e)
        {
            Record($"Warning: {e.Message}{(e.ShowToUser ? " (shown to the user)" : string.Empty)}");
        }

        /// <summary>Ends the job once: JobCompleted/JobStopped, JobDequeued, CurrentJob null, then Completed or the next job.</summary>
        private void EndJob(IJob job, bool completed)
        {
            lock (sync)
            {
                if (currentJob != job || currentJobEnded) return;
                currentJobEnded = true;
            }

            var args = new JobEventArgs(job);
            Record((completed ? "Job completed: " : "Job stopped: ") + Name(job));
            Raise(completed ? "JobCompleted" : "JobStopped", () => (completed ? JobCompleted : JobStopped)?.Invoke(this, args));

            Record("Job dequeued: " + Name(job));
            Raise("JobDequeued", () => JobDequeued?.Invoke(this, args));

            lock (sync)
            {
                currentJob = null;
                currentEngine = null;
            }

            Raise("CurrentJobChanged", () => CurrentJobChanged?.Invoke(this, EventArgs.Empty));

            bool queueEmpty, preemptedCompleted;
            lock (sync)
            {
                queueEmpty = queue.Count == 0;
                preemptedCompleted = completed && isPreempting;
            }

            if (queueEmpty || preemptedCompleted)
            {
                Record(queueEmpty ? "All jobs done" : "Preempted job done");
                Raise("Completed", () => Completed?.Invoke(this, EventArgs.Empty));
            }

            lock (sync)
            {
                if (queue.Count == 0)
                {
                    busy = false;
                    Monitor.PulseAll(sync);
                    return;
                }
            }

            Task.Run(() => StartNext());
        }

        /// <summary>Raises an event; a handler that throws is recorded and does not stop the queue.</summary>
        private void Raise(string eventName, Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                Record($"A handler of {eventName} threw {ex.GetType().Name}: {ex.Message}");
            }
        }

        private IJob JobOf(object engine)
        {
            lock (sync)
            {
                return JobOfLocked(engine);
            }
        }

        private IJob JobOfLocked(object engine)
        {
            return currentJob != null && !currentJobEnded && ReferenceEquals(engine, currentEngine) ? currentJob : null;
        }

        private static bool Wraps(Exception outer, Exception inner)
        {
            for (var ex = outer; ex != null; ex = ex.InnerException)
            {
                if (ReferenceEquals(ex, inner)) return true;
            }

            return false;
        }

        private static string Name(IJob job)
        {
            var displayName = (job as JobBase)?.DisplayName;
            var typeName = job?.GetType().Name ?? "null";
            return string.IsNullOrEmpty(displayName) ? typeName : $"{typeName} '{displayName}'";
        }

        private sealed class Entry
        {
            public Entry(IJob job, bool preempt)
            {
                Job = job;
                Preempt = preempt;
            }

            public IJob Job { get; }
            public bool Preempt { get; }
        }
    }
}
