/*
 * Wraps the Maps job director for SEM jobs: callers either queue a job or preempt the director
 * with one, optionally passing an action to run when the preempting run ends. The constructor
 * builds the autofunction factory and job helper from the injected services and subscribes to four
 * director events. Completion and stop events run any action registered for the finished job in
 * the per-job dictionary. The preempt action runs only while the director reports that it is
 * preempting. The director's current-job change is re-raised with this object as sender.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA {
    public class JobTools {
        public event EventHandler CurrentJobChanged;
        /// <summary>
        /// Not assigned by the constructor, so it has to be set before an engine prepares jobs
        /// through it.
        /// </summary>
        public JobFactory JobsFactory { get; set; }
        public ISemParametersSynchronizer SemParametersSynchronizer { get; private set; }
        public ISemMicroscopeManager MicroscopeManager { get; private set; }
        public DataStorageSettings DataStorageSettings { get; private set; }
        public DataStorage DataStorage { get; private set; }
        public AutofunctionsFactory AutofunctionsFactory { get; private set; }
        public ISemSettingsService SemAppSettingsService { get; private set; }
        public IAcquisitionManager AcquisitionManager { get; private set; }
        public JobHelper JobHelper { get; private set; }
        public ISemProjectHelper SemProjectHelper { get; private set; }
        public ITimeEstimator TimeEstimator { get; private set; }
        public IJobEstimationStatisticsService JobEstimationStatisticsService { get; private set; }
        /// <summary>
        /// Guards the per-job action dictionary while a finished job's action is looked up, run and
        /// removed.
        /// </summary>
        private object locker = new object();
        private Dictionary<ISemJobParameters, Action> actions = new Dictionary<ISemJobParameters, Action>();
        private readonly IMapsInteroperability mapsInteroperability;

        public JobTools(
            IMapsInteroperability mapsInteroperability,
            ISemParametersSynchronizer synchronizer,
            ISemMicroscopeManager microscopeManager,
            ILayersManagerService layersManagerService,
            ISemSettingsService semAppSettingsService,
            IAcquisitionManager acquisitionManager,
            ISemProjectHelper semProjectHelper,
            DataStorageSettings dataStorageSettings,
            DataStorage dataStorage,
            IFocalReferencePlaneService focalReferencePlaneService,
            ITimeEstimator timeEstimator,
            IJobEstimationStatisticsService jobEstimationStatisticsService) {
            this.mapsInteroperability = mapsInteroperability;
            MicroscopeManager = microscopeManager;
            SemParametersSynchronizer = synchronizer;
            DataStorage = dataStorage;
            DataStorageSettings = dataStorageSettings;
            AutofunctionsFactory = new AutofunctionsFactory(microscopeManager, acquisitionManager, DataStorage, focalReferencePlaneService, semAppSettingsService);
            SemAppSettingsService = semAppSettingsService;
            AcquisitionManager = acquisitionManager;
            TimeEstimator = timeEstimator;
            JobHelper = new JobHelper(semProjectHelper);
            SemProjectHelper = semProjectHelper;
            JobEstimationStatisticsService = jobEstimationStatisticsService;
            mapsInteroperability.JobDirector.Completed += JobDirector_Completed;
            mapsInteroperability.JobDirector.JobCompleted += JobDirector_JobCompleted;
            mapsInteroperability.JobDirector.JobStopped += JobDirector_JobStopped;
            mapsInteroperability.JobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;
        }

        private void JobDirector_CurrentJobChanged(object sender, EventArgs e)
        {
            CurrentJobChanged?.Invoke(this, EventArgs.Empty);
        }

        public void EnqueueAndStartSingleJob(ISemJobParameters jobParameters) {
            mapsInteroperability.JobDirector.PreemptJob(jobParameters);
        }

        /// <summary>
        /// The action is stored before preempting so it is in place when the director reports
        /// completion; a second call before then replaces the first action.
        /// </summary>
        public void EnqueueAndStartSingleJob(ISemJobParameters jobParameters, Action postAction) {
            preemptPostAction = postAction;
            EnqueueAndStartSingleJob(jobParameters);
        }

        public void Enqueue(ISemJobParameters jobParameters) {
            mapsInteroperability.JobDirector.QueueJob(jobParameters);
        }

        private void JobDirector_Completed(object sender, EventArgs e) {
            ExecutePreemptPostActionAndCleanupIfNeeded();
        }

        private void JobDirector_JobCompleted(object sender, JobEventArgs e) {
            JobFinished(e.Job as ISemJobParameters);
        }

        /// <summary>
        /// A stopped job runs its own registered action first and then the pending preempt action;
        /// a completed job gets the preempt action only from the Completed event.
        /// </summary>
        private void JobDirector_JobStopped(object sender, JobEventArgs e) {
            JobFinished(e.Job as ISemJobParameters);
            ExecutePreemptPostActionAndCleanupIfNeeded();
        }

        private void JobFinished(ISemJobParameters job) {
            lock (locker) {
                // Null jobs, which include parameters that are not ISemJobParameters, and jobs
                // with no entry are ignored; an entry runs once and is removed, all inside the
                // lock.
                if (job != null && actions.ContainsKey(job)) {
                    actions[job]();
                    actions.Remove(job);
                }
            }
        }

        private void ExecutePreemptPostActionAndCleanupIfNeeded() {
            // Outside a preemption the stored action is kept for a later event; inside one it runs
            // and is then cleared, even when null, so it runs at most once.
            if (mapsInteroperability.JobDirector.IsPreempting) {
                if (preemptPostAction != null) {
                    preemptPostAction();
                }
                preemptPostAction = null;
            }
        }

        private Action preemptPostAction;

        /// <summary>
        /// True whenever the director holds a current job, whatever that job's state.
        /// </summary>
        public bool IsSomeJobActive {
            get { return mapsInteroperability.JobDirector.CurrentJob != null; }
        }
    }
}
