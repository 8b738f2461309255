/*
 * Runs SEM jobs for the Maps job system. Start turns parameters into a Job through the JobTools
 * factory, subscribes to its events and calls Process on a long-running task while holding a
 * system lock. The running Job and its parameters are kept in two fields; when the director
 * dequeues the job, the handlers are detached and the Job is cleared. State changes switch auto
 * zero beam shift off while running and restore it on stopping or failure, and they publish SBFI
 * states. On Finished one of Stopped, Error or Completed is chosen before StateChanged and
 * CanStartChanged.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Rendario.Applications.Perseus.Plugin.SEM.MEA;
    using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
    using Maps.Common.PerseusBase;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using global::Plugin.SEM.Infrastructure;
    using global::Plugin.SEM.Interfaces;

    public class MapsJobEngineAdapter : IJobEngine, ISemJobEngineAdapter
    {
        /// <summary>
        /// Serialises stop, pause and abort requests with the dispatch of a finished job's outcome.
        /// </summary>
        private readonly object stateChangeLock = new object();
        /// <summary>
        /// The executing Job; CurrentJob holds the parameters it was built from. UnconnectJob
        /// clears only this field, so afterwards Progress is 0, State is Joined and the description
        /// is empty, while CurrentJob still returns the parameters.
        /// </summary>
        private Job currentJob = null;
        /// <summary>
        /// Passed to the system lock service around Process; the lock is released when the using
        /// block in ExecuteJob ends.
        /// </summary>
        private readonly object instrumentLock = new object();
        private readonly IAcquisitionJobDirector mapsJobDirector;
        private readonly ISystemLockService systemLockService;
        private readonly JobTools jobTools;
        private readonly ISemMicroscopeManager semMicroscopeManager;
        private readonly ISemParametersSynchronizer semParametersSynchronizer;
        private readonly ISemProjectHelper semProjectHelper;
        /// <summary>
        /// Null means there is nothing to restore; it only ever holds true, which is stored when a
        /// running job found auto zero beam shift switched on.
        /// </summary>
        private bool? autoZeroBeamShiftRestoreValue = null;

        public event EventHandler<JobErrorEventArgs> Error;
        public event EventHandler CanStartChanged;
        public event EventHandler Completed;
        public event EventHandler Stopped;
        public event EventHandler CurrentActivityDescriptionChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler StateChanged;
        public event EventHandler<WarningEventArgs> Warning;

        /// <summary>
        /// Initializes a new instance of the <see cref="MapsJobEngineAdapter"/> class.</summary>
        public MapsJobEngineAdapter(
            IServiceLocator serviceFactory,
            JobTools jobTools,
            ISemMicroscopeManager semMicroscopeManager,
            ISemParametersSynchronizer semParametersSynchronizer,
            ISemProjectHelper semProjectHelper)
        {
            this.jobTools = jobTools;
            this.semParametersSynchronizer = semParametersSynchronizer;
            this.semProjectHelper = semProjectHelper;
            this.mapsJobDirector = serviceFactory.GetService<IAcquisitionJobDirector>();
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.semMicroscopeManager = semMicroscopeManager;
            // Fixed identifier for this engine, the same for every instance.
            this.EngineGuid = new Guid("1AE753A8-C785-45AE-BEE8-28223E69DE07");
            // Lets the director detach this adapter from a job it removes from its queue.
            this.mapsJobDirector.JobDequeued += this.MapsJobDirector_JobDequeued;
        }

        public Guid EngineGuid { get; private set; }

        public bool UsesMicroscope
        {
            get
            {
                return true;
            }
        }

        public bool CanServeJob(IJob job)
        {
            return job is ISemJobParameters;
        }

        /// <summary>
        /// Never fills the error tuple; the answer is only whether the job is SEM job parameters.
        /// </summary>
        public bool CheckPrerequisites(IJob job, out System.Tuple<string, System.Func<bool>> errorTuple)
        {
            errorTuple = null;
            return this.CanServeJob(job);
        }

        public string CurrentActivityDescription
        {
            get
            {
                if (this.currentJob == null)
                {
                    return string.Empty;
                }
                else
                {
                    return this.currentJob.ActivityDescription;
                }
            }
        }

        public IJob CurrentJob { get; private set; }

        public double Progress
        {
            get
            {
                if (this.currentJob == null)
                {
                    return 0;
                }
                else
                {
                    // Divided by 100, so a job progress of 45 is reported as 0.45.
                    return this.currentJob.Progress / 100;
                }
            }
        }

        public JobState State
        {
            get
            {
                // With no job attached the engine reports Joined.
                return this.currentJob == null ? JobState.Joined : this.currentJob.State;
            }
        }

        public bool SupportsStop
        {
            get
            {
                return true;
            }
        }

        public void Start(IJob jobPars)
        {
            Job job = null;
            // SBFI parameters are tested first, then tile layer parameters. Anything else goes to
            // the generic factory method, which receives null if the parameters are not
            // ISemJobParameters.
            if (jobPars is SbfiJobParameters)
            {
                job = this.jobTools.JobsFactory.Prepare_SBFIJob((SbfiJobParameters)jobPars);
            }
            else if (jobPars is SemTilelayerAcquisitionJobParameters tilelayerPars)
            {
                // The flag is true only while the director is preempting and the project job type
                // is LoadedProject.
                job = this.jobTools.JobsFactory.Prepare_SemTileLayerAcquisitionJob(
                    tilelayerPars,
                    this.mapsJobDirector.IsPreempting && this.semProjectHelper.JobTypeService.JobType == global::Plugin.SEM.Interfaces.Enums.JobType.LoadedProject);
            }
            else
            {
                job = this.jobTools.JobsFactory.CreateJobFromParameters(jobPars as ISemJobParameters, this.jobTools);
            }

            // If the factory produces no job, no field changes and no event is raised.
            if (job == null)
            {
                return;
            }

            // Both fields and the handlers are set before the task starts, because ExecuteJob
            // reads currentJob and the job's first state change has to reach this adapter.
            this.CurrentJob = jobPars;
            this.currentJob = job;
            this.RegisterJobEvents();
            // Start returns at once; failures inside Process come back only through the Error
            // event.
            Task.Factory.StartNew(this.ExecuteJob, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void StopBeforeCut()
        {
            lock (this.stateChangeLock)
            {
                if (this.currentJob == null)
                {
                    return;
                }

                // Here SBFI jobs are stopped normally and every other job is aborted.
                if (this.currentJob is SbfiJob)
                {
                    this.currentJob.Stop(StopType.Stop);
                }
                else
                {
                    this.currentJob.Stop(StopType.Abort);
                }
            }
        }

        public void Pause()
        {
            // Pause is a stop, so for jobs other than SBFI it ends in an abort.
            this.Stop();
        }

        public void Stop()
        {
            // Runs on its own task so the caller waits neither for stateChangeLock nor for the
            // job's Stop call.
            Task.Factory.StartNew(this.StopJob, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Abort()
        {
            // Unlike Stop, this aborts on the calling thread, under the same lock.
            lock (this.stateChangeLock)
            {
                if (this.currentJob == null)
                {
                    return;
                }

                this.currentJob.Stop(StopType.Abort);
            }
        }

        private void MapsJobDirector_JobDequeued(object sender, JobEventArgs e)
        {
            this.UnconnectJob(e.Job);
        }

        private void RegisterJobEvents()
        {
            if (this.currentJob == null)
            {
                return;
            }

            this.currentJob.StateChanged += this.CurrentJobAdapter_StateChanged;

            this.currentJob.ProgressChanged += this.CurrentJobAdapter_ProgressChanged;

            this.currentJob.ActivityChanged += this.CurrentJobAdapter_CurrentActivityDescriptionChanged;
        }

        private void UnconnectJob(IJob job)
        {
            // Ignores dequeued jobs other than the one whose parameters this adapter is running;
            // the comparison is by reference.
            if (this.currentJob == null || job != this.CurrentJob)
            {
                return;
            }

            this.currentJob.StateChanged -= this.CurrentJobAdapter_StateChanged;
            this.currentJob.ProgressChanged -= this.CurrentJobAdapter_ProgressChanged;
            this.currentJob.ActivityChanged -= this.CurrentJobAdapter_CurrentActivityDescriptionChanged;
            this.currentJob = null;
        }

        private void CurrentJobAdapter_CurrentActivityDescriptionChanged(object sender, string activity)
        {
            this.OnCurrentActivityDescriptionChanged();
        }

        private void OnCurrentActivityDescriptionChanged()
        {
            EventHandler handler = this.CurrentActivityDescriptionChanged;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The progress value is not passed on; subscribers read it from Progress.
        /// </summary>
        private void CurrentJobAdapter_ProgressChanged(object sender, double progress_0_100)
        {
            EventHandler handler = this.ProgressChanged;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private StopType GetStopTypeFromSbfiJob(SbfiJob sbfiJob)
        {
            // Abort takes priority over pause, and pause over stop; Unknown is returned when no
            // request flag is set.
            if (sbfiJob.AbortionRequest)
            {
                return StopType.Abort;
            }
            else if (sbfiJob.PauseRequest)
            {
                return StopType.Pause;
            }
            else if (sbfiJob.StopRequest)
            {
                return StopType.Stop;
            }
            else
            {
                return StopType.Unknown;
            }
        }

        private void CurrentJobAdapter_StateChanged(object sender, JobState state)
        {
            // Prerequisites are applied on entering Running and undone on entering Stopping.
            if (state == JobState.Running)
            {
                this.SetJobPrerequisities();
            }
            else if (state == JobState.Stopping)
            {
                this.ResetPlatformSettingsToOriginalValues();
            }

            if (sender != null && sender is SbfiJob sbfiJob)
            {
                // Running is published for Starting as well as Running; the stop type comes from
                // the job's request flags.
                PublicStates.S.SBFIJob_IsRunning.Set(sbfiJob.State == JobState.Starting || sbfiJob.State == JobState.Running);
                PublicStates.S.SBFIJob_IsStopping.Set(sbfiJob.State == JobState.Stopping);
                PublicStates.S.SBFIJob_StopType.Set(this.GetStopTypeFromSbfiJob(sbfiJob));
                // Only a Stopping state with an OK result tells the synchronizer whether the user
                // stopped the job, reading that from Info as an SbfiJobResultInfo.
                if (sbfiJob.Result != null && state == JobState.Stopping && sbfiJob.Result.Status == JobResultsEnum.OK)
                {
                    SbfiJobResultInfo jobInfo = (SbfiJobResultInfo)sbfiJob.Result.Info;
                    this.semParametersSynchronizer.OnSBFIJobStopped(jobInfo.StoppedByUser);
                }
            }
            if (state == JobState.Finished)
            {
                // Under the lock the finished job's status picks one event. Aborted raises
                // Stopped, since SupportsStop is always true. Failed raises Error, and any other
                // status, including OK, raises Completed.
                lock (this.stateChangeLock)
                {
                    // The sender is expected to be a Job here, because its Result is read without
                    // a null check.
                    Job job = sender as Job;
                    if (job.Result.Status == JobResultsEnum.Aborted && this.SupportsStop)
                    {
                        EventHandler handler = this.Stopped;

                        if (handler != null)
                        {
                            handler(this, EventArgs.Empty);
                        }
                    }
                    else if (job.Result.Status == JobResultsEnum.Failed)
                    {
                        // The error is the job's own exception if it has one. Otherwise it is a
                        // new exception carrying the autofunction result message or, failing that,
                        // a generic message with the job name.
                        this.OnError(job.Exception ?? new Exception((job.Result.Info as AutofunctionsJobResultInfo)?.Message ?? $"Job '{job.Name}' failed."));
                    }
                    else
                    {
                        EventHandler handler = this.Completed;

                        if (handler != null)
                        {
                            handler(this, EventArgs.Empty);
                        }
                    }
                }
            }

            // StateChanged and CanStartChanged follow every state change, after any outcome event.
            EventHandler stateChangedHandler = this.StateChanged;

            if (stateChangedHandler != null)
            {
                stateChangedHandler(this, EventArgs.Empty);
            }

            EventHandler canStartChangedHandler = this.CanStartChanged;
            if (canStartChangedHandler != null)
            {
                canStartChangedHandler(this, EventArgs.Empty);
            }
        }

        private void ExecuteJob()
        {
            try
            {
                // The using block sits inside the try, so the system lock is released before the
                // catch restores settings and reports the error.
                using (this.systemLockService.Lock(this.instrumentLock))
                {
                    this.currentJob.Process();
                }
            }
            catch (Exception ex)
            {
                // Restoring here covers a job that threw without reaching Stopping.
                this.ResetPlatformSettingsToOriginalValues();
                this.OnError(ex);
            }
        }

        private void StopJob()
        {
            lock (this.stateChangeLock)
            {
                if (this.currentJob == null)
                {
                    return;
                }

                // Unlike StopBeforeCut, this pauses SBFI jobs; other jobs are still aborted.
                if (this.currentJob is SbfiJob)
                {
                    this.currentJob.Stop(StopType.Pause);
                }
                else
                {
                    this.currentJob.Stop(StopType.Abort);
                }
            }
        }

        private void SetJobPrerequisities()
        {
            // Acts only when auto zero beam shift is on, so a setting that was already off is
            // never touched on restore.
            if (this.semMicroscopeManager.Stage.UseAutoZeroBeamShift)
            {
                this.autoZeroBeamShiftRestoreValue = this.semMicroscopeManager.Stage.UseAutoZeroBeamShift;
                this.semMicroscopeManager.Stage.UseAutoZeroBeamShift = false;
            }
        }

        private void ResetPlatformSettingsToOriginalValues()
        {
            if (this.autoZeroBeamShiftRestoreValue.HasValue)
            {
                this.semMicroscopeManager.Stage.UseAutoZeroBeamShift = this.autoZeroBeamShiftRestoreValue.Value;
                // Cleared after restoring, so a later Stopping or exception path does not set it
                // again.
                this.autoZeroBeamShiftRestoreValue = null;
            }
        }

        private void OnError(Exception ex)
        {
            Exception innerException = ex;
            // Walks to the innermost exception; a wrapper around a ParameterMismatchException, for
            // example, yields SkipJob true.
            while (innerException.InnerException != null)
            {
                innerException = innerException.InnerException;
            }

            bool isError = true;
            // Only a JobExecutionException can mark the event as a non-error; any other exception
            // counts as an error.
            if (ex is JobExecutionException jobEx)
            {
                isError = jobEx.IsError;
            }

            EventHandler<JobErrorEventArgs> handler = this.Error;
            handler?.Invoke(this, new JobErrorEventArgs(ex) { SkipJob = innerException is Rendario.Applications.SAL.ParameterMismatchException, IsError = isError });
        }

        private void OnWarning(string message)
        {
            EventHandler<WarningEventArgs> handler = this.Warning;
            if (handler != null)
            {
                handler(this, new WarningEventArgs(message, true));
            }
        }

        /// <summary>
        /// Always true, so the engine never refuses to start on its own account.
        /// </summary>
        public bool CanStart => true;
    }
}
