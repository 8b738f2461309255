/*
 * Runs a serial block-face job as a series of rounds, handing each step to a subjob: cut one
 * plane, optionally check the new surface for debris, acquire the selected tilesets, and run brief
 * alignments when a slice or time trigger fires. SetParameters and BindTileLayerJobList must both
 * be called before Execute, because the loop reads both objects. Each round's share of the 0–100
 * progress range is split by estimated durations into five progress points that bound each subjob.
 * The WasCompleted flag on the parameters records whether the current round finished, so a run
 * that starts with it false skips cutting and goes straight to acquisition. UI state and slicer
 * controls go through SemParametersSynchronizer: locked in Execute and released in AfterExecution.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Infrastructure;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// Perform job with cut and additional functions (if neccessary)
    /// </summary>
    public class SbfiJob : Job
    {
        /// <summary>
        /// Set by SetParameters; holds cutting, SBFI and progress state that persists across runs,
        /// including WasCompleted and the last alignment time.
        /// </summary>
        private SbfiJobParameters pars;
        /// <summary>
        /// Set by BindTileLayerJobList; it hands out tilesets one at a time for acquisition and
        /// alignment, and keeps per-round marks that Execute resets at each new cut.
        /// </summary>
        private ISemTileLayerListService tilelayerList;
        /// <summary>
        /// Shared across runs: Execute clears StoppedByUser at start, and OnAbort and OnStop set
        /// it, so every JobResult reports whether the user ended the job.
        /// </summary>
        SbfiJobResultInfo resultInfo = new SbfiJobResultInfo { StoppedByUser = false };
        /// <summary>
        /// The warning task from the last registration warning, handed back on the next warning;
        /// Execute clears it at the start of each run.
        /// </summary>
        Task taskShowingWarning = null;

        public SbfiJob()
        {
            Name = "SbfiJob";
            DisplayName = "SBFI";
            // Pausing is honoured only between steps: the main loop and the acquisition loop check
            // PauseRequest before the next unit of work.
            IsPauseSupported = true;
        }

        public void SetParameters(SbfiJobParameters aPars)
        {
            pars = aPars;
        }


        public void BindTileLayerJobList(ISemTileLayerListService semTileLayerListService)
        {
            tilelayerList = semTileLayerListService;
        }



        #region Job methods implementation

        /// <summary>
        /// Runs the per-plane rounds until the planned cut count is passed or a stop or pause is
        /// requested. Returns early with a Failed result when cutting or debris checking does not
        /// return OK, and with an Aborted result when repeated registration failures are set to
        /// stop the job.
        /// </summary>
        protected override void Execute()
        {
            taskShowingWarning = null;
            STEP("=============== Starting SBFI job ===============");

            SetJobState(JobState.Running);
            SemParametersSynchronizer.UpdateCurrentSliceInSBFIJob(0);// Number of slices (cut planes)
            SemParametersSynchronizer.OnSBFIJobStarting();

            resultInfo.StoppedByUser = false;

            SemParametersSynchronizer.OnJobStarted();
            SemParametersSynchronizer.NotifyStateToUI(SemPluginState.Acquiring);
            SemParametersSynchronizer.LockSlicerControls();

            // Every progress update is mirrored into pars.Progress as a fraction through
            // PropagateProgressToParameterClass.
            Set_SetProgressHookAction(PropagateProgressToParameterClass);
            SetProgress(0.0);
            JobsFactory.Fill_SBFIJobParameters(pars);

            // Kept so that tilesets whose own StartingCutPlane is still -1 get the plane this run
            // began at, which anchors their every-Nth-cut schedule.
            startingCutPlane = pars.CuttingParameters.StartingCutPlane;

            // With no tilesets selected, the user may continue with cutting only; answering No
            // requests a stop, which the check at the top of the main loop acts on before any cut.
            if (tilelayerList.SbfiModeTilesetsParametersSelectedForAcquisition.Count == 0)
            {
                if (SemJobHelper.MessageService.
                        ShowMessage("Warning",
                        "No tilesets are selected for acquisition. Do you want to continue with cutting only job?", MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Warning) ==
                        MessageDialog.Result.No)
                {
                    Stop(StopType.Stop);
                }
            }

            // Counts cuts made in this run only, not the absolute plane index; the slice trigger
            // for brief alignments is based on this count.
            actualJobCut = 0;
            // Main loop (Mechanical cutting plane by plane in SBFI mode)
            while (true)
            {
                if (StopRequest || PauseRequest)
                    break;

                AbortionPoint();   // Throws JobAbortException if abortAsoon is set to true

                // A new plane is cut only after the previous round completed. If WasCompleted is
                // still false, as after a pause between acquisition and the end of a round, this
                // block is skipped and the unfinished round's acquisition runs again without
                // another cut.
                if (pars.WasCompleted)
                {
                    // Cutting job
                    actualJobCut++;

                    // Read again every round, so a planned count changed during the job takes
                    // effect at the next cut. A count of zero ends the loop here, before it is
                    // used as a divisor below.
                    numberOfCuts = SemParametersSynchronizer.GetNumberOfPlannedCutsInSBFIJob();  //Number of slices (cut planes)

                    if (actualJobCut > numberOfCuts)  // All cuts were cutted
                        break;

                    // Cleared before cutting, so the round counts as unfinished until the line at
                    // the end of the loop body sets it again.
                    pars.WasCompleted = false;

                    // RESET status (Do all Acquisitions and alignments)
                    tilelayerList.MarkAllTileLayerJobForRunInSBFIRound();
                    tilelayerList.ResetProgresses();

                    // Example: 4 planned cuts gives 25 per plane, and cut 3 then starts at 50.
                    progressPortionForOneCutPlane = 100.0 / numberOfCuts;  // Portion one cut plane takes from total progress  //Number of slices (cut planes)
                    CalculateProgressesForCurrentSBFIRound(actualJobCut);

                    // Picks up a live change to the surface-check option before the progress split
                    // for this round is already computed with the old value… so this runs after
                    // the estimate; the debris step below uses the refreshed value.
                    UpdateCheckSurfaceParameters();
                    SemParametersSynchronizer.UpdateCurrentSliceInSBFIJob(actualJobCut);
                    JobResultsEnum statusCut = Execute_CuttingJob(actualJobCut);
                    if (statusCut != JobResultsEnum.OK)
                    {
                        SetResult(JobResult.Failed(resultInfo));
                        return;
                    }

                    // Get new data
                    AbortionPoint();   // Throws JobAbortException if abortAsoon is set to true

                    if (pars.SBFIParameters.CheckSurfaceAfterCut)
                    {
                        JobResultsEnum statusDebris = Execute_DebrisJob();
                        if (statusDebris != JobResultsEnum.OK)
                        {
                            SetResult(JobResult.Failed(resultInfo));
                            return;
                        }
                    }
                }

                // Get new data
                AbortionPoint();   // Throws JobAbortException if abortAsoon is set to true
                // The acquisition step updates failedRegistrationsInRow, which is compared just
                // below.
                Execute_AcquireAllTilesets(actualJobCut == numberOfCuts);

                // The counter goes up by one per round in which any acquired tileset failed
                // registration, and resets on a fully successful round. Reaching the configured
                // maximum either aborts the job or warns the user and starts counting again.
                if (failedRegistrationsInRow >= SemJobHelper.SemSettingsService.Settings.Stabilization.MaxNumberOfBadlyRegisteredInRow)
                {
                    if (SemJobHelper.SemSettingsService.Settings.Stabilization.StopAfterFailedRegistration)
                    {
                        Log.Error(this, String.Format("Registration in some of tilesets failed {0} times in a row. Stopping job.", failedRegistrationsInRow));
                        SetResult(JobResult.Aborted(resultInfo));
                        SemParametersSynchronizer.NotifyUserJobStoppedDueToRegistrationIssues(failedRegistrationsInRow);
                        return;
                    }
                    else
                    {
                        Log.Warning(this, String.Format("Registration in some of tilesets failed {0} times in a row. Resetting counter.", failedRegistrationsInRow));
                        failedRegistrationsInRow = 0;
                        taskShowingWarning = SemParametersSynchronizer.NotifyUserAboutRegistrationIssues(taskShowingWarning);
                    }
                }

                // Checked again after acquisition, so a pause leaves WasCompleted false and skips
                // both alignments and the round's completion.
                if (StopRequest || PauseRequest)
                    break;

                // Evaluated with logging here; the progress estimate made earlier in the round
                // uses the same test without logging, and the time condition may differ between
                // the two calls.
                bool isBriefAlignmentsConditionTrue = CheckConditionToRunBriefAlignments(true);
                if (isBriefAlignmentsConditionTrue)
                {
                    Execute_AlignAllTilesets();
                }

                SetProgress(ProgressPoint5);

                // Marks the round as finished, so the next pass cuts a new plane.
                pars.WasCompleted = true;
            }

            // Reached only by breaking out of the loop, whether all cuts are done or a stop or
            // pause was requested; each of these ends with an OK result.
            STEP("=============== Ending SBFI job ===============");
            SetProgress(100);

            SemParametersSynchronizer.OnJobEnded();

            SetResult(JobResult.OK(resultInfo));
        }

        /// <summary>
        /// Marks the round as finished after an abort, so a later run begins with a fresh cut
        /// instead of repeating acquisition.
        /// </summary>
        protected override void AfterAbortException()
        {
            pars.WasCompleted = true;

            SemParametersSynchronizer.OnJobEnded();
        }

        /// <summary>
        /// Copies the live brief-alignment trigger settings from the synchronizer into the SBFI
        /// parameters, field by field. It writes one trace line only if at least one of the four
        /// values changed.
        /// </summary>
        private void UpdateBriefAlignmentSettings()
        {
            BriefAlignmentTriggerSettings settings = SemParametersSynchronizer.GetBriefAlignmentTriggerSettings();
            int numberOfCorrectedRecords = 0;
            if (pars.SBFIParameters.DoBriefAlignmentsAfterSeveralSlices != settings.DoBriefAlignmentsAfterSeveralSlices)
            {
                pars.SBFIParameters.DoBriefAlignmentsAfterSeveralSlices = settings.DoBriefAlignmentsAfterSeveralSlices;
                numberOfCorrectedRecords++;
            }
            if (pars.SBFIParameters.NumberOfCutsToDoBriefAlignments != settings.NumberOfCutsToDoBriefAlignments)
            {
                pars.SBFIParameters.NumberOfCutsToDoBriefAlignments = settings.NumberOfCutsToDoBriefAlignments;
                numberOfCorrectedRecords++;
            }
            if (pars.SBFIParameters.DoBriefAlignmentsAfterSeveralMinutes != settings.DoBriefAlignmentsAfterSeveralMinutes)
            {
                pars.SBFIParameters.DoBriefAlignmentsAfterSeveralMinutes = settings.DoBriefAlignmentsAfterSeveralMinutes;
                numberOfCorrectedRecords++;
            }
            if (pars.SBFIParameters.NumberOfMinutesToDoBriefAlignments != settings.NumberOfMinutesToDoBriefAlignments)
            {
                pars.SBFIParameters.NumberOfMinutesToDoBriefAlignments = settings.NumberOfMinutesToDoBriefAlignments;
                numberOfCorrectedRecords++;
            }
            if (numberOfCorrectedRecords > 0)
            {
                Log.Trace(this, String.Format("Brief aligning settings Changed!   AlignAfterMSlices = {0} ({1}),   AlignAfterNMinutes = {2} ({3})",
                    pars.SBFIParameters.DoBriefAlignmentsAfterSeveralSlices ? "yes" : "no", pars.SBFIParameters.NumberOfCutsToDoBriefAlignments,
                    pars.SBFIParameters.DoBriefAlignmentsAfterSeveralMinutes ? "yes" : "no", pars.SBFIParameters.NumberOfMinutesToDoBriefAlignments));
            }
        }

        /// <summary>
        /// Called both for the progress estimate (without logging) and for the real decision (with
        /// logging). Because the settings are refreshed first, edits made during the job take
        /// effect here.
        /// </summary>
        private bool CheckConditionToRunBriefAlignments(bool doLogging = false)
        {
            bool isTrigger;
            UpdateBriefAlignmentSettings();
            // Acquire and Align specific tilesets
            bool cond1 = pars.SBFIParameters.DoBriefAlignmentsAfterSeveralSlices && (actualJobCut % pars.SBFIParameters.NumberOfCutsToDoBriefAlignments == 0);
            if (cond1)
            {
                if (doLogging)
                {
                    Log.Trace(this, String.Format("Brief aligning triggered. Actual Cut = {0}  (Do brief each {1}-th cut)",
                        actualJobCut, pars.SBFIParameters.NumberOfCutsToDoBriefAlignments));
                }
            }
            bool cond2 = false;
            if (pars.SBFIParameters.DoBriefAlignmentsAfterSeveralMinutes)
            {
                DateTime time = DateTime.Now;
                TimeSpan timeSpanFromLastAligning = time - pars.SBFIParameters.LastTimeOfDoingAligning;
                // A last-alignment time later than now gives a negative span, so the time since
                // the job started is used instead.
                if (timeSpanFromLastAligning.TotalMinutes < 0)  // just in case
                {
                    timeSpanFromLastAligning = time - pars.SBFIParameters.LastTimeOfStartOfSBFIJob;
                }
                // Example: a 30-minute setting with the last alignment 31.5 minutes ago triggers.
                // Execute_AlignAllTilesets then resets that time.
                cond2 = timeSpanFromLastAligning.TotalMinutes >= pars.SBFIParameters.NumberOfMinutesToDoBriefAlignments;
                if (cond2)
                {
                    if (doLogging)
                    {
                        Log.Trace(this, String.Format("Brief aligning triggered. Time from last aligning {0:0.0} minutes. (Do brief after time {1} minutes)",
                            timeSpanFromLastAligning.TotalMinutes, pars.SBFIParameters.NumberOfMinutesToDoBriefAlignments));
                    }
                }
            }
            isTrigger = cond1 || cond2;
            return isTrigger;
        }

        /// <summary>
        /// Copies the live check-surface option into the parameters and traces the change; the
        /// debris step in Execute reads the copied value.
        /// </summary>
        private void UpdateCheckSurfaceParameters()
        {
            bool checkSampleSurfaceAfterCutting = SemParametersSynchronizer.GetCheckSurfaceAfterCut();
            if (checkSampleSurfaceAfterCutting != pars.SBFIParameters.CheckSurfaceAfterCut)
            {
                pars.SBFIParameters.CheckSurfaceAfterCut = checkSampleSurfaceAfterCutting;
                Log.Trace(this, $" Checking of sample surface is now {(pars.SBFIParameters.CheckSurfaceAfterCut ? "ON": "OFF")}");
            }
        }

        /// <summary>
        /// Runs a brief alignment subjob for each tileset the list service hands out, until it
        /// returns null. A failed result or exception is logged, and the loop moves on to the next
        /// tileset, so alignment problems never fail the job.
        /// </summary>
        private void Execute_AlignAllTilesets()
        {
            STEP("==== Brief alignments ====");
            SetActivityDescription("MultiEnergy Aligning [brief]...");
            // Marks every tileset for alignment in this round; GetNextForBriefAligning then
            // returns them one by one.
            tilelayerList.MarkAllTileLayerJobForAligningInSBFIRound();
            while (true)
            {
                SemTilelayerAcquisitionJobParameters subpar = tilelayerList.GetNextForBriefAligning() as SemTilelayerAcquisitionJobParameters;
                if (subpar == null)
                    break;  // processed ALL tilelayers

                AbortionPoint();   // Throws JobAbortException if abortAsoon is set to true

                try
                {
                    // Only autofunctions marked as brief are filled in, and these become the
                    // alignment subjob's Autofunctions.
                    JobsFactory.Fill_SemTileLayerAcquisitionJobParameters(subpar, fillAutofunctionListOnlyWithBriefSelected: true);

                    // Perform alignment of target tileset
                    AlignEnergiesJobParameters subpar2 = new AlignEnergiesJobParameters(
                        AligningType.Brief,
                        subpar.Tileset)
                    {
                        Autofunctions = subpar.Autofunctions,
                        CurrentPhysicalPlane = subpar.PhysicalPlane
                    };

                    AlignEnergiesJob subjob = JobsFactory.Create<AlignEnergiesJob>();
                    subjob.SetParameters(subpar2);
                    // Each alignment subjob reports over the whole ProgressPoint4–ProgressPoint5
                    // range, not a per-tileset slice of it.
                    subjob.SetProgressPortion(ProgressPoint4, ProgressPoint5);
                    ExecuteSubjob(subjob);

                    if (subjob.Result.Status != JobResultsEnum.OK)
                    {
                        Log.Error(this, "Brief aligning of tileset '" + subpar2.Tileset.TilesetParameters.Name + "' failed.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(this, "Exception during brief alignment of tilelayer.", ex);
                }
                finally
                {
                    // In the finally block, so the tileset is marked done even when its alignment
                    // throws, and the loop cannot get it again. An abort raised at the
                    // AbortionPoint above is outside this try and leaves it unmarked.
                    tilelayerList.AligningFinishedForThisSBFIRound(subpar);
                }
            }
            // The time-based trigger is measured from this timestamp, which is updated once after
            // every tileset has been handled.
            pars.SBFIParameters.UpdateTimeOfLastAligning();
        }

        /// <summary>
        /// Runs the acquisition subjob for each tileset handed out by the list service whose
        /// schedule matches this plane. At the end it updates the count of consecutive rounds with
        /// registration failures.
        /// </summary>
        private void Execute_AcquireAllTilesets(bool isLastCut)
        {
            STEP("==== Acquiring Tile Layers ====");
            SetActivityDescription("Acquiring Tile Layers ...");
            // Images are tagged with the index of the last cut plane. That index advances only
            // after a successful cut, so a resumed round reuses it.
            int currentCutIndex = pars.CuttingParameters.IndexOfLastCuttedPlane;

            Log.Trace(this, $"    Images will be send to PlaneIndex = {currentCutIndex}");

            bool ok = true;    // check if every registration was successfull

            // Each tileset gets an equal slice of the acquisition progress range, counted in the
            // order they are handed out.
            double iProgressPortion_AllTilesetOneEnergyAcq = iProgressPortion_AllTilesetEnergyAcquire / tilelayerList.SbfiModeTilesetsParametersSelectedForAcquisition.Count;
            int counter = 0;

            while (true)
            {
                // Pausing here leaves the remaining tilesets unfinished for this round, and they
                // are acquired when the round runs again.
                if (PauseRequest)  // Action/Plugin required Pause of job
                {
                    Log.Trace(this, "Pausing job");
                    break;
                }

                SemTilelayerAcquisitionJobParameters subpar = tilelayerList.GetNextForAcquisition() as SemTilelayerAcquisitionJobParameters;
                if (subpar == null)
                    break;  // processed ALL tilelayers

                AbortionPoint();   // Throws JobAbortException if abortAsoon is set to true

                try
                {
                    JobsFactory.Fill_SemTileLayerAcquisitionJobParameters(subpar, fillAutofunctionListOnlyWithBriefSelected: false);

                    // Reset before each tileset, so one that is skipped by its schedule counts as
                    // registered successfully.
                    subpar.RegistrationSuccessful = true;
                    if (subpar.StartingCutPlane == -1)
                        subpar.StartingCutPlane = startingCutPlane;     // First cut for which this plugin is initialized
                    subpar.PhysicalPlane = currentCutIndex;   // Last cutted plane
                    subpar.IsLast = false;  // Actual version does not support acquisition on end of a cut plane ("brief aligns" are partially different)

                    // A period of zero is treated as acquire-every-cut, which also keeps the
                    // modulo below from dividing by zero.
                    if (subpar.Tileset.TilesetParameters.AcquireEveryNthCut == 0)
                        subpar.Tileset.TilesetParameters.AcquireEveryNthCut = 1;
                    int period = subpar.Tileset.TilesetParameters.AcquireEveryNthCut;
                    // Example: period 3 and StartingCutPlane 10 give offset 0 at plane index 11, 1
                    // at 12 and 0 again at 14. Acquisition happens at 11 and 14. A tileset with
                    // more than one energy and a period above 1 is never acquired.
                    int startOffset = ((currentCutIndex - 1) - subpar.StartingCutPlane) % period;
                    bool isTimeForAcquisition = ((period > 1) && (subpar.Tileset.EnergySettings.NumberOfEnergies == 1) && (startOffset == 0)) || (period == 1);
                    if (subpar.Tileset.TilesetParameters.DoAcquisitionFlag && isTimeForAcquisition)
                    {
                        SemTileLayerAcquisitionJob subjob = JobsFactory.Create<SemTileLayerAcquisitionJob>();
                        subjob.SetParameters(subpar);
                        subjob.SetProgressPortion(ProgressPoint3 + counter * iProgressPortion_AllTilesetOneEnergyAcq,
                                                  ProgressPoint3 + (counter + 1) * iProgressPortion_AllTilesetOneEnergyAcq);

                        ExecuteSubjob(subjob);

                        // A failed registration in any acquired tileset makes the whole round
                        // count as failed.
                        ok &= subpar.RegistrationSuccessful;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(this, "Exception during acquisition of tilelayer", ex);
                    // Unlike alignment, an acquisition exception is logged and rethrown, ending
                    // the job and leaving this tileset unmarked for the round.
                    throw;
                }
                // Skipped tilesets are also marked finished, and the counter still advances, so
                // progress slices stay in list order.
                tilelayerList.AcquisitionFinishedForThisSbfiRound(subpar);
                counter++;
            }
            if (ok)
            {
                failedRegistrationsInRow = 0;
            }
            else
            {
                failedRegistrationsInRow++;
            }
        }

        /// <summary>
        /// Splits this cut plane's share of total progress in proportion to estimated times for
        /// cutting, debris checking, acquisition and brief alignment. Example: share 25 at cut 3
        /// with times 2, 0, 6 and 2 gives points 50, 55, 55, 70 and 75.
        /// </summary>
        private void CalculateProgressesForCurrentSBFIRound(int actualJobCut)
        {
            double totalTime_AllTilesetAcquire = 0.0, TotalTime_Aligning = 0.0;
            bool shouldAlignmentBePerformed = CheckConditionToRunBriefAlignments();
            foreach (SemTilelayerAcquisitionJobParameters tp in tilelayerList.SbfiModeTilesetsParametersSelectedForAcquisition.Cast<SemTilelayerAcquisitionJobParameters>())
            {
                // Parameters are filled before estimating, so the estimates and the brief-selected
                // autofunctions reflect current settings.
                JobsFactory.Fill_SemTileLayerAcquisitionJobParameters(tp, fillAutofunctionListOnlyWithBriefSelected: false);

                Guid tileLayerGuid = tp.TileLayerGuid;
                if (SemJobHelper.IsTilelayerSelectedFroAcquisition(tileLayerGuid))
                {
                    totalTime_AllTilesetAcquire += TimeEstimator.EstimateTotalTilesetAcquisitionTime(tileLayerGuid);
                    if (shouldAlignmentBePerformed)
                    {
                        // Alignment time is added only if the trigger is expected to fire this
                        // round; otherwise the alignment segment ends up with zero width.
                        TotalTime_Aligning += TimeEstimator.EstimateAligningTime(tp.Autofunctions.Where(x => x.BriefSelected));
                    }
                }
            }
            // CUTTING TIME ESTIMATION
            double totalTime_Cutting = TimeEstimator.EstimateCuttingTime();

            // DEBRIS DETECTION TIME ESTIMATION
            double totalTime_Debris = 0.0;
            if (pars.SBFIParameters.CheckSurfaceAfterCut)
            {
                totalTime_Debris = TimeEstimator.EstimateDebrisDetection() + TimeEstimator.EstimateDebrisRemoval();
            }

            // Portion for calculation of progress after starting of cut (reference #1) - in % of total progress
            double totalTimeOfJob = totalTime_AllTilesetAcquire + totalTime_Cutting + totalTime_Debris + TotalTime_Aligning;  //Addition of all times

            // Progress already covered by the previous cuts of this run.
            iProgressLeft = (actualJobCut - 1) * progressPortionForOneCutPlane;  //Number of slices (cut planes)
            iProgressPortion_CutJob = progressPortionForOneCutPlane * totalTime_Cutting / totalTimeOfJob;
            iProgressPortion_Debris = progressPortionForOneCutPlane * totalTime_Debris / totalTimeOfJob;
            iProgressPortion_AllTilesetEnergyAcquire = progressPortionForOneCutPlane * totalTime_AllTilesetAcquire / totalTimeOfJob;
            iProgressPortion_BriefAlignments = progressPortionForOneCutPlane * TotalTime_Aligning / totalTimeOfJob;

            // Progress points (reference #2) - as addition from reference #1
            ProgressPoint1 = iProgressLeft;
            // The cut subjob runs from ProgressPoint1 to ProgressPoint2, debris checking to
            // ProgressPoint3, acquisition to ProgressPoint4 and brief alignment to ProgressPoint5.
            // Execute sets progress to ProgressPoint5 at the end of each round.
            ProgressPoint2 = ProgressPoint1 + iProgressPortion_CutJob;
            ProgressPoint3 = ProgressPoint2 + iProgressPortion_Debris;
            ProgressPoint4 = ProgressPoint3 + iProgressPortion_AllTilesetEnergyAcquire;
            ProgressPoint5 = ProgressPoint4 + iProgressPortion_BriefAlignments;
        }

        /// <summary>
        /// Cuts one plane with the live cutting velocity. Only on an OK result does it advance the
        /// cutting parameters and the synchronizer's cut index, so a failed cut leaves the last-cut
        /// plane where it was.
        /// </summary>
        private JobResultsEnum Execute_CuttingJob(int actualJobCut)
        {
            SetActivityDescription("Mechanical Cutting {0}/{1} ...", actualJobCut, numberOfCuts);    //Number of slices (cut planes)
            STEP("------------- Mechanical Cutting {0}/{1} -------------", actualJobCut, numberOfCuts);    //Number of slices (cut planes)
            double velocity = SemParametersSynchronizer.GetActualCuttingVelocity();
            pars.CuttingParameters.CuttingVelocity = velocity;
            // The velocity is multiplied by 1000 for this log line, which labels it mm/s.
            STEP("    Update: actual cutting velocity: {0:0.00} [mm/s]", velocity * 1000.0);
            CuttingJob subjob = JobsFactory.Create<CuttingJob>();
            subjob.SetParameters(pars.CuttingParameters);
            subjob.SetProgressPortion(ProgressPoint1, ProgressPoint2);

            ExecuteSubjob(subjob);

            if (subjob.Result.Status == JobResultsEnum.OK)
            {
                pars.CuttingParameters.UpdateAfterSingleCut();
                SemParametersSynchronizer.UpdateCutIndex();
            }

            return subjob.Result.Status;
        }

        /// <summary>
        /// Checks the freshly cut surface with the electron beam on the tilesets built for debris
        /// checking, using the configured debris-analysis settings. Reports over
        /// ProgressPoint2–ProgressPoint3, and its status decides whether Execute fails the job.
        /// </summary>
        private JobResultsEnum Execute_DebrisJob()
        {
            STEP("==== Surface Analysis ====");
            SetActivityDescription("Checking sample surface after cut (for debris)");

            DebrisCheckingParameters debrisPars = new DebrisCheckingParameters()
            {
                CuttingSettings = pars.CuttingParameters,
                Tilesets = SemJobHelper.CreateTilesetsForDebris(),
                BeamType = Rendario.Common.Metadata.BeamType.Electron,
                QuadIndex = 1,
            };

            DebrisCheckingJob subjob = JobsFactory.Create<DebrisCheckingJob>();
            subjob.SetParameters(debrisPars);
            subjob.SetAlgorithmSettings(SemJobHelper.SemSettingsService.Settings.DebrisAnalysis);

            subjob.SetProgressPortion(ProgressPoint2, ProgressPoint3);

            ExecuteSubjob(subjob);

            return subjob.Result.Status;
        }

        protected override void OnAbort()
        {
            resultInfo.StoppedByUser = true;
        }

        protected override void OnStop()
        {
            resultInfo.StoppedByUser = true;
        }

        /// <summary>
        /// Undoes the Running state, the Acquiring UI state and the slicer lock set at the start of
        /// Execute.
        /// </summary>
        protected override void AfterExecution()
        {
            SetJobState(JobState.Stopped);
            SemParametersSynchronizer.NotifyStateToUI(SemPluginState.Idle);
            SemParametersSynchronizer.UnlockSlicerControls();
        }

        private void PropagateProgressToParameterClass()
        {
            // Job progress runs from 0 to 100, and the parameter object gets it as a fraction of
            // 1.
            pars.Progress = Progress / 100;
        }

        /// <summary>
        /// The job state is stored on the parameter object, which is where it is seen outside this
        /// class.
        /// </summary>
        private void SetJobState(JobState jobState)
        {
            pars.JobState = jobState;
        }

        #endregion

        private int startingCutPlane;
        /// <summary>
        /// Equals 100 divided by the planned cut count, and is recomputed every round because that
        /// count is read again each time.
        /// </summary>
        private double progressPortionForOneCutPlane;   //progress portion for one cut plane (from 0 to 100) 

        private int numberOfCuts;
        private int actualJobCut;
        private double iProgressLeft;
        private double iProgressPortion_CutJob;
        private double iProgressPortion_Debris;
        private double iProgressPortion_AllTilesetEnergyAcquire;
        private double iProgressPortion_BriefAlignments;

        /// <summary>
        /// Absolute progress boundaries for the current round, recomputed by
        /// CalculateProgressesForCurrentSBFIRound and passed to the subjobs as their progress
        /// ranges.
        /// </summary>
        private double ProgressPoint1;
        private double ProgressPoint2;
        private double ProgressPoint3;
        private double ProgressPoint4;
        private double ProgressPoint5;
        /// <summary>
        /// Not reset in Execute, so a count of bad rounds carries over into the next run of the
        /// same job object.
        /// </summary>
        private int failedRegistrationsInRow;
    }



}
