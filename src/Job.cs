/*
 * Runs a unit of work as a tree of nested jobs with shared lifecycle, progress and cancellation
 * handling. Process drives each run: BeforeExecution, the states Starting and Running, the
 * subclass Execute inside handlers that turn a pending abort into AbortException, then
 * AfterExecution and the states Stopping, Finished and None on every path. Subjobs started through
 * ExecuteSubjob run synchronously, and the parent subscribes to their events to relay scaled
 * progress and activity text. Stop requests set flags that Execute polls through AbortionPoint and
 * cascade to active running subjobs.
 */
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugins.Data;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public abstract class Job
    {
        /// <summary>
        /// One flag per request kind. Stop keeps them partly exclusive: Abort clears the other two,
        /// and Stop and Pause clear each other. Process clears all three at the start of every run.
        /// </summary>
        private readonly Dictionary<StopType, bool> stopRequests = new Dictionary<StopType, bool>
        {
            { StopType.Stop, false },
            { StopType.Pause, false },
            { StopType.Abort, false }
        };
        /// <summary>
        /// Upper end of the slice of the parent's progress that this job maps onto; with
        /// progressLeft at 0 the default slice is the whole 0–100 range.
        /// </summary>
        private double progressRight = 100;
        private Maps.Common.PerseusBase.JobState jobstate;
        private JobResult jobresult;
        /// <summary>
        /// Guards runningSubJobs, which ExecuteSubjob and subjob StateChanged handlers change and
        /// which Stop propagation and ResetJob read.
        /// </summary>
        private readonly object lock_addingToRunningSubJobsList = new object();
        /// <summary>
        /// Guards listOfSubJobs for AddSubjob and RemoveSubjob; ResetSubJobs iterates the list
        /// without taking this lock.
        /// </summary>
        private readonly object lock_addingToSubJobsList = new object();
        private Stopwatch watch = null;
        /// <summary>
        /// Subjobs registered through AddSubjob. ResetSubJobs is the only reader, and the list is
        /// kept apart from the subjobs that are currently running.
        /// </summary>
        private List<Job> listOfSubJobs = new List<Job>();
        /// <summary>
        /// Subjobs started by ExecuteSubjob whose events this job is subscribed to; each one is
        /// removed when it reports the None state at the end of its Process.
        /// </summary>
        private List<Job> runningSubJobs = new List<Job>();
        private double progressLeft;
        private double progress_0_100;
        /// <summary>
        /// Optional callback set by subclasses; SetProgress runs it before raising ProgressChanged.
        /// </summary>
        private Action progressChangeHackAction;

        public event EventHandler<string> ActivityChanged;
        public event EventHandler<double> ProgressChanged;
        public event EventHandler<Maps.Common.PerseusBase.JobState> StateChanged;
        protected abstract void Execute();

        public Job()
        {
            State = Maps.Common.PerseusBase.JobState.None;
        }

        public Maps.Common.PerseusBase.JobState State
        {
            get { return jobstate; }
            // Every assignment raises StateChanged, even when the value does not change, so each
            // state that Process sets in a row reaches listeners.
            private set
            {
                jobstate = value;
                StateChanged?.Invoke(this, jobstate);
            }
        }
        public string Name { get; protected set; }
        public string DisplayName { get; protected set; }

        /// <summary>
        /// Shared services bag; each service property below reads through it and yields null while
        /// it is unset.
        /// </summary>
        public JobTools JobTools { protected get; set; }
        public ISemParametersSynchronizer SemParametersSynchronizer { get { return JobTools?.SemParametersSynchronizer; } }
        public ISemMicroscopeManager MicroscopeManager { get { return JobTools?.MicroscopeManager; } }
        public DataStorage DataStorage { get { return JobTools?.DataStorage; } }
        public DataStorageSettings DataStorageSettings { get { return JobTools?.DataStorageSettings; } }
        public JobFactory JobsFactory { get { return JobTools?.JobsFactory; } }
        public AutofunctionsFactory AutofunctionsFactory { get { return JobTools?.AutofunctionsFactory; } }
        public IAcquisitionManager AcquisitionManager { get { return JobTools?.AcquisitionManager; } }
        public JobHelper SemJobHelper { get { return JobTools?.JobHelper; } }
        public ISemProjectHelper SemProjectHelper { get { return JobTools?.SemProjectHelper; } }

        public JobResult Result
        {
            get { return jobresult; }
        }

        public ITimeEstimator TimeEstimator { get { return JobTools?.TimeEstimator; } }
        public System.Exception Exception { get; protected set; }

        public bool StopRequest
        {
            get
            {
                return stopRequests[StopType.Stop];
            }
        }

        public bool PauseRequest
        {
            get
            {
                return stopRequests[StopType.Pause];
            }
        }

        public bool AbortionRequest
        {
            get
            {
                return stopRequests[StopType.Abort];
            }
        }

        /// <summary>
        /// Finished and None count as inactive, so Stop does not cascade to subjobs in those
        /// states.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return
                    State == Maps.Common.PerseusBase.JobState.Running
                    || State == JobState.Starting
                    || State == JobState.Stopping;
            }
        }

        public bool IsPauseSupported { get; protected set; }

        /// <summary>
        /// Sets the slice of the parent's 0–100 progress that this job fills; ProgressForParent
        /// uses it when a parent relays this job's progress.
        /// </summary>
        public void SetProgressPortion(double aLeft, double aRight)
        {
            progressLeft = aLeft;
            progressRight = aRight;
        }

        protected void SetProgress(double aProgress_0_100)
        {
            // Rounds to one decimal (12.25 becomes 12.3), then clamps to 0–100 and logs a warning
            // with the stack trace, so -3 becomes 0 and 104.2 becomes 100.
            aProgress_0_100 = Math.Round(aProgress_0_100, 1, System.MidpointRounding.AwayFromZero);

            if (aProgress_0_100 < 0)
            {
                Log.Warning(this, $"Trying to set progres to {aProgress_0_100} that is out of range (0 - 100).\r\nStack trace: {new StackTrace(true)}");
                aProgress_0_100 = 0d;
            }

            if (aProgress_0_100 > 100)
            {
                Log.Warning(this, $"Trying to set progres to {aProgress_0_100} that is out of range (0 - 100).\r\nStack trace: {new StackTrace(true)}");
                aProgress_0_100 = 100d;
            }

            progress_0_100 = aProgress_0_100;

            progressChangeHackAction?.Invoke();

            ProgressChanged?.Invoke(this, progress_0_100);
        }

        protected void Set_SetProgressHookAction(Action action)
        {
            progressChangeHackAction = action;
        }

        public double Progress => progress_0_100;
        public double ProgressForParent
        {
            // Maps own progress linearly into the assigned slice: with left 20, right 60 and
            // progress 50, the result is 20 + 40 * 50 / 100 = 40.
            get => progressLeft + (progressRight - progressLeft) * progress_0_100 / 100.0;
        }

        public string ActivityDescription { get; private set; }

        protected void SetActivityDescription(string format, params object[] args)
        {
            SetActivityDescriptionInternal(true, format, args);
        }

        /// <summary>
        /// doLogging is false when relaying a subjob's activity, because the subjob already logged
        /// that step through its own STEP call.
        /// </summary>
        private void SetActivityDescriptionInternal(bool doLogging, string format, params object[] args)
        {
            ActivityDescription = string.Format(format, args);

            if (doLogging)
            {
                STEP(format, args);
            }

            ActivityChanged?.Invoke(this, ActivityDescription);
        }

        public int DeepLevel { get; private set; }

        public void Process()
        {
            BeforeExecution();

            State = JobState.Starting;
            State = JobState.Running;

            // Clears flags left from an earlier run, including a request made while the job was
            // idle, so only requests that arrive during this run take effect.
            ClearStopRequests();

            watch = Stopwatch.StartNew();

            SetResult(JobResult.None());

            string jobPadding = FormatPadding(DeepLevel);

            Log.Trace(this, jobPadding + "Job '" + Name + "' started.");

            try
            {
                // An abort requested after the flags were cleared stops the job here, before
                // Execute runs.
                AbortionPoint();

                try
                {
                    this.Execute();
                }
                catch (Exception)
                {

                    // An exception thrown while an abort is pending is treated as a result of the
                    // abort. AbortionPoint sets the Aborted result and throws AbortException in
                    // its place, and the original exception is dropped.
                    if (AbortionRequest)
                    {
                        AbortionPoint();
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (AbortException)
            {
                // On the abort path no exception leaves Process, and neither Exception nor a
                // Failed result is set. Errors from the AfterAbortException hook are only logged.
                Log.Trace(this, jobPadding + "Job '" + Name + "' process aborted.");
                try
                {
                    AfterAbortException();
                }
                catch (Exception e)
                {
                    Log.Error(this, jobPadding + $"Job '{Name}' process exception in OnAbort() handler: \r\nmessage:\r\n{e.Message}\r\nsource:\r\n{e.Source}\r\nstacktrace:\r\n{e.StackTrace}");
                }

            }
            catch (Exception e)
            {
                // Errors from the hook are logged and swallowed so they cannot replace e; the
                // finally still records the Failed result and the exception.
                try
                {
                    try
                    {
                        AfterOtherException(e);
                    }
                    catch (Exception e1)
                    {
                        Log.Error(this, $"Job '{Name}' process exception in AfterOtherException() handler: \r\nmessage:\r\n{e1.Message}\r\nsource:\r\n{e1.Source}\r\nstacktrace:\r\n{e1.StackTrace}");
                    }
                }
                finally
                {
                    SetResult(JobResult.Failed());
                    Exception = e;
                }

                // A JobExecutionException, such as one thrown by a subjob's Process, is rethrown
                // unchanged, so it is not wrapped again or logged again at each nesting level.
                if (e is JobExecutionException)
                {
                    throw;
                }

                else if (e is Rendario.Applications.SAL.Imaging.BadMultiDetectorCombinationException)
                {
                    // Wrapped with a user-facing hint appended and the flag false, without the
                    // error log written for other exceptions.
                    var message = e.Message + "\n\nChoose different displays that are compatible via the Display Acquisition Selection in the tile set's Advanced tab, or change the detectors for each display in xTUI.";
                    throw new JobExecutionException(e, false, message);
                }

                Log.Error(this, jobPadding + $"Job '{Name}' process exception: \r\nmessage:\r\n{e.Message}\r\nsource:\r\n{e.Source}\r\nstacktrace:\r\n{e.StackTrace}");
                // Any other exception is logged in full and wrapped with the flag true.
                throw new JobExecutionException(e, true);

            }
            finally
            {
                try
                {
                    // Runs on every path, also after AfterAbortException or AfterOtherException
                    // has already run. Its errors are logged and swallowed.
                    AfterExecution();
                }
                catch (Exception e)
                {
                    Log.Error(this, jobPadding + $"Job '{Name}' process exception in AfterExecution() handler: \r\nmessage:\r\n{e.Message}\r\nsource:\r\n{e.Source}\r\nstacktrace:\r\n{e.StackTrace}");
                }

                // Raising None last is what makes a parent's Subjob_JobFinished unsubscribe and
                // drop this job from its running list.
                State = JobState.Stopping;
                State = JobState.Finished;
                State = JobState.None;

                watch.Stop();
                var ts = watch.Elapsed;
                // Uses the TimeSpan components, not totals, so whole days are left out: a 25-hour
                // run shows 1h.
                var ellapsedTime = string.Format("Time: {0}h {1}m {2}s {3}ms", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);

                Log.Trace(this, jobPadding + "Job '" + Name + "' finished. Execution time: " + ellapsedTime);
            }
        }

        public void Stop(StopType stopType)
        {
            if (stopType == StopType.None)
            {
                return;
            }

            // Abort overrides Stop and Pause, and Stop and Pause cancel each other. These clears
            // happen even when the new request later turns out to be a repeat.
            switch (stopType)
            {
                case StopType.Abort:
                    stopRequests[StopType.Stop] = false;
                    stopRequests[StopType.Pause] = false;
                    break;
                case StopType.Stop:
                    stopRequests[StopType.Pause] = false;
                    break;
                case StopType.Pause:
                    stopRequests[StopType.Stop] = false;
                    break;
                case StopType.None:
                    return;
            }

            string padding = FormatPadding(DeepLevel);
            Log.Trace(this, padding + $"{stopType} Job {Name}. Job is in {State} status.");

            // A repeated request of the same kind returns here after logging, so the hooks and
            // subjob propagation run once per kind until the flags are cleared.
            if (stopRequests[stopType])
            {
                return;
            }

            stopRequests[stopType] = true;

            // An idle job only records the flag, and its next Process clears it again.
            if (State == JobState.None)
            {
                return;
            }

            // Switches to Stopping at once and raises StateChanged, even though Execute may keep
            // running until it reaches an AbortionPoint.
            State = JobState.Stopping;
            OnStop(stopType);

            // Subjobs get the same request kind recursively, but only those that are still active.
            ExecuteOnAllRunningSubjobs(subjob => subjob.Stop(stopType));
        }

        /// <summary>
        /// Holds the running-list lock for the whole loop, so other threads adding or removing
        /// running subjobs wait until every subjob has been handled.
        /// </summary>
        private void ExecuteOnAllRunningSubjobs(Action<Job> action)
        {
            lock (lock_addingToRunningSubJobsList)
            {
                foreach (Job subjob in runningSubJobs)
                {
                    if (subjob.IsActive)
                    {
                        action(subjob);
                    }
                }
            }
        }

        protected virtual void OnAbort()
        {
        }

        /// <summary>
        /// Dispatches to the overridable hook for the request kind; any other value does nothing.
        /// </summary>
        private void OnStop(StopType stopType)
        {
            switch (stopType)
            { 
                case StopType.Abort:
                    OnAbort();
                    break;
                case StopType.Stop:
                    OnStop();
                    break;
                case StopType.Pause:
                    OnPause();
                    break;
                default:
                    break;
            }
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void AfterAbortException() { }

        protected virtual void AfterOtherException(Exception exc) { }

        protected virtual void AfterExecution() { }

        protected virtual void BeforeExecution() { }

        /// <summary>
        /// Cooperative cancellation check for Execute code. When an abort is pending it marks the
        /// result Aborted and throws AbortException for Process to catch; Stop and Pause requests
        /// do not trigger it.
        /// </summary>
        protected void AbortionPoint()
        {
            if (AbortionRequest)
            {
                SetResult(JobResult.Aborted());
                throw new AbortException("JobAborted!");
            }
        }


        private string FormatPadding(int level)
        {
            string padding = "";
            if (level > 0)
            {
                // Builds a right-aligned format item: level 2 gives "{0,8}" and so eight spaces.
                // Levels 0 and below give an empty string.
                padding = string.Format("{0," + (level * 4).ToString() + "}", " ");
            }
            return padding;
        }

        /// <summary>
        /// Indentation one level deeper than the job's own log lines, the same as STEP uses.
        /// </summary>
        protected string CurrentLoggingPadding()
        {
            return FormatPadding(DeepLevel + 1);
        }


        protected void STEP(string format, params object[] args)
        {
            string padding = FormatPadding(DeepLevel + 1);
            var stepText = string.Format(format, args);

            Log.Trace(this, padding + stepText);
        }

        /// <summary>
        /// Runs the subjob synchronously on this thread. An exception from its Process goes up to
        /// the caller and skips the AbortionPoint below.
        /// </summary>
        protected void ExecuteSubjob(Job subjob)
        {

            if (subjob == null)
            {
                throw new System.Exception("Wrong usage: starting subjob that is null");
            }

            // Nesting depth drives log indentation: a subjob of a top-level job (level 0) logs at
            // level 1.
            subjob.DeepLevel = this.DeepLevel + 1;
            string padding = FormatPadding(DeepLevel + 1);

            Log.Trace(this, padding + "Starting subjob " + subjob.Name);

            // Subscribing before Process starts lets the parent receive every state, progress and
            // activity change of the run.
            AddJobToRunningSubJobsList(subjob);

            subjob.Process();
            // If this job was aborted while the subjob ran, the parent stops here instead of going
            // on with its Execute.
            AbortionPoint();
        }

        protected void SetResult(JobResult aresult)
        {
            jobresult = aresult;
        }

        /// <summary>
        /// A subjob already in the list is skipped, so its event handlers are never attached twice.
        /// </summary>
        private void AddJobToRunningSubJobsList(Job subjob)
        {
            lock (lock_addingToRunningSubJobsList)
            {
                if (runningSubJobs.Contains(subjob))
                {
                    return;
                }

                RegisterSubJobEvents(subjob);
                runningSubJobs.Add(subjob);
            }
        }

        private void RegisterSubJobEvents(Job subjob)
        {
            if (subjob == null)
            {
                return;
            }

            subjob.StateChanged += new EventHandler<Maps.Common.PerseusBase.JobState>(Subjob_JobFinished);
            subjob.ProgressChanged += new EventHandler<double>(Subjob_JobProgressChanged);
            subjob.ActivityChanged += new EventHandler<string>(Subjob_ActivityChanged);
        }
        
        private void UnregisterSubJobEvents(Job subjob)
        {
            if (subjob == null)
            {
                return;
            }

            // Removing a new delegate works because delegates compare equal when their target and
            // method match.
            subjob.StateChanged -= new EventHandler<Maps.Common.PerseusBase.JobState>(Subjob_JobFinished);
            subjob.ProgressChanged -= new EventHandler<double>(Subjob_JobProgressChanged);
            subjob.ActivityChanged -= new EventHandler<string>(Subjob_ActivityChanged);
        }

        private void Subjob_JobProgressChanged(object sender, double progress_0_100)
        {
            // Ignores the raw value and uses the subjob's ProgressForParent, so a subjob assigned
            // 20–60 at 50% sets this job to 40%.
            SetProgress(((Job)sender).ProgressForParent);
        }

        private void Subjob_ActivityChanged(object sender, string e)
        {
            // Passing the text as the argument of "{0}" keeps braces in it from being read as
            // format items.
            SetActivityDescriptionInternal(false, "{0}", ((Job)sender).ActivityDescription);
        }

        private void RemoveSubJobFromRunningSubJobsList(Job subjob)
        {
            lock (lock_addingToRunningSubJobsList)
            {
                if (runningSubJobs.Contains(subjob))
                {
                    UnregisterSubJobEvents(subjob);
                    // RemoveAll drops every entry equal to the subjob.
                    runningSubJobs.RemoveAll(job => job == subjob);
                }
            }
        }
        private void Subjob_JobFinished(object sender, Maps.Common.PerseusBase.JobState state)
        {
            // None is the last state Process raises, so only the end of a run removes the subjob;
            // Stopping and Finished keep it in the list.
            if (state == JobState.None)
            {
                RemoveSubJobFromRunningSubJobsList(sender as Job);
            }
        }


        /// <summary>
        /// A subjob that is already in the list is ignored.
        /// </summary>
        public void AddSubjob(Job subjob)
        {
            lock (lock_addingToSubJobsList)
            {
                if (!listOfSubJobs.Contains(subjob))
                {
                    listOfSubJobs.Add(subjob);
                }
            }
        }

        public void RemoveSubjob(Job subjob)
        {
            lock (lock_addingToSubJobsList)
            {
                listOfSubJobs.RemoveAll(job => job == subjob);
            }
        }

        /// <summary>
        /// Returns the job to idle. StateChanged and ProgressChanged fire, the flags and result are
        /// cleared, and every running subjob is unsubscribed and dropped. listOfSubJobs is kept.
        /// </summary>
        public void ResetJob()
        {
            State = Maps.Common.PerseusBase.JobState.None;
            SetProgress(0);
            ClearStopRequests();
            SetResult(JobResult.None());

            lock (lock_addingToRunningSubJobsList)
            {
                foreach (Job subjob in runningSubJobs)
                {
                    UnregisterSubJobEvents(subjob);
                }

                runningSubJobs.Clear();
            }
        }

        /// <summary>
        /// Resets each registered subjob, not the running ones, and does not reset those subjobs'
        /// own subjobs.
        /// </summary>
        public void ResetSubJobs()
        {
            foreach (Job subjob in listOfSubJobs)
            {
                subjob.ResetJob();
            }
        }

        private void ClearStopRequests()
        {
            // Copies the keys first so the values can be written while looping.
            foreach (var key in stopRequests.Keys.ToList())
            {
                stopRequests[key] = false;
            }
        }
    }

    /// <summary>
    /// Outcome status with optional extra info; each static helper only picks the status.
    /// </summary>
    public class JobResult
    {
        public JobResult(JobResultsEnum status, Jobs.JobResultInfo info = null)
        {
            Status = status;
            Info = info;
        }

        public JobResultsEnum Status { get; set; }
        public Jobs.JobResultInfo Info { get; set; }

        public static JobResult None(Jobs.JobResultInfo info = null)
        {
            return new JobResult(JobResultsEnum.None, info);
        }

        public static JobResult OK(Jobs.JobResultInfo info = null)
        {
            return new JobResult(JobResultsEnum.OK, info);
        }

        public static JobResult Failed(Jobs.JobResultInfo info = null)
        {
            return new JobResult(JobResultsEnum.Failed, info);
        }

        public static JobResult Aborted(Jobs.JobResultInfo info = null)
        {
            return new JobResult(JobResultsEnum.Aborted, info);
        }
    }
}
