/*
 * Makes one mechanical cut with the slicer, using positions and velocity from CuttingSettings set
 * through SetParameters. After a configured delay it optionally unpauses a camera quad. It moves
 * the feed back and the knife to its start, then advances the feed past the last cutting position
 * by the cutting thickness and drives the knife through at the cutting velocity. Last it parks the
 * knife and pauses the quad again. Abort checks follow each motion, and an abort stops the slicer.
 */
using System.Threading;
using Rendario.Common.Metadata;
using Maps.LoggingService;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class CuttingJob : Job
    {
        public CuttingJob()
        {
            Name = "CuttingJob";
            DisplayName = "Mechanical Cutting";
        }

        /// <summary>
        /// Set by SetParameters; Execute reads it at once, so it must be set before the job runs.
        /// </summary>
        private CuttingSettings Pars;

        public void SetParameters(CuttingSettings aPars)
        {
            Pars = aPars;
        }

        protected override void Execute()
        {
            Log.Trace(this, "Execute: " + Name);

            var beamType = BeamType.Electron;
            var quadNumberToEnsureOpenPorts = 4; // Quad z CCD 

            // Turns nanometres into metres, e.g. 50 nm gives 5E-8; positions are in metres, as the
            // display multiplies them by 1000 to show millimetres.
            double knifeBackStep = Pars.CuttingThickness_nm * 1E-9;
            double feedBackStep = SemJobHelper.SemSettingsService.Settings.Slicer.SampleBackStep_nm * 1E-9;

            var knifeParkingPos = Pars.KnifeParkingPosition;
            var knifeStartCutPos = Pars.KnifeBeforeCutPosition;
            var knifeEndCutPos = Pars.KnifeAfterCutPosition;
            var cuttingVelocity = Pars.CuttingVelocity;
            var fedLastCuttingPos = Pars.FeedLastCuttingPosition;
            // The feed starts one back step before the last cutting position and ends one cutting
            // thickness past it, e.g. last 0.001 m, back step 100 nm and thickness 50 nm give a
            // start of 0.0009999 and an end of 0.00100005.
            var feedStartCutPos = fedLastCuttingPos - feedBackStep;
            var feedEndCutPos = fedLastCuttingPos + knifeBackStep;

            // The delay runs before any motion, and abort is only checked once it has finished.
            Thread.Sleep(SemJobHelper.SemSettingsService.Settings.Slicer.DelayBeforeKnifeStartsCut_ms);
            AbortionPoint();

            // The same setting is checked again after the cut, so the quad is paused only if it
            // was unpaused here.
            if (SemJobHelper.SemSettingsService.Settings.Instrument.UnpauseCamWhenSlicerIsMoving)
            {
                STEP("UnPause CCD quad");
                MicroscopeManager.Imaging.StartAcquiring(beamType, quadNumberToEnsureOpenPorts);
                AbortionPoint();
            }

            var desc = string.Format("Before: {0:0.0} [mm],  After: {1:0.0} [mm],  Parking: {2:0.0} [mm]," +
                                       " Velocity: {3:0.000} mm/s",
                                       knifeStartCutPos * 1000,
                                       knifeEndCutPos * 1000,
                                       knifeParkingPos * 1000,
                                       cuttingVelocity * 1000);

            STEP("... making single cut ... {0}", desc);

            // The feed is backed off before the knife moves to the start position, and it is
            // advanced only after the knife is there.
            STEP("Move feed to: {0:0.000000} [mm]", feedStartCutPos * 1000);
            MicroscopeManager.Slicer.MoveSlicerFeed(feedStartCutPos);
            AbortionPoint();

            STEP("Move knife to: {0:0.00} [mm]", knifeStartCutPos * 1000);
            MicroscopeManager.Slicer.MoveSlicerKnife(knifeStartCutPos);
            AbortionPoint();

            SetProgress(50);

            STEP("Move feed to: {0:0.000000} [mm]", feedEndCutPos * 1000);
            MicroscopeManager.Slicer.MoveSlicerFeed(feedEndCutPos);
            AbortionPoint();

            STEP("Move knife (do cutting) to: {0:0.00} [mm], velocity: {1:0.00} [mm/s]",
                                          knifeEndCutPos * 1000, 
                                          cuttingVelocity * 1000);
            // Only this knife move passes the cutting velocity; the other knife moves call the
            // overload without a velocity.
            MicroscopeManager.Slicer.MoveSlicerKnife(knifeEndCutPos, cuttingVelocity);
            AbortionPoint();

            SetProgress(70);

            STEP("Moving knife to parking: {0:0.00} [mm]", knifeParkingPos * 1000);
            MicroscopeManager.Slicer.MoveSlicerKnife(knifeParkingPos);
            AbortionPoint();

            SetProgress(100);

            if (SemJobHelper.SemSettingsService.Settings.Instrument.UnpauseCamWhenSlicerIsMoving)
            {
                STEP("Pause CCD quad");
                MicroscopeManager.Imaging.StopAcquiring(beamType, quadNumberToEnsureOpenPorts);
            }
            AbortionPoint();
            // The OK result is reached only when every abort check has passed.
            SetResult(JobResult.OK());
        }

        /// <summary>
        /// Stops slicer motion only; a quad that was unpaused stays open when the job is aborted.
        /// </summary>
        protected override void OnAbort()
        {
            MicroscopeManager.Slicer.Stop();
        }

        protected override void AfterExecution()
        {
            base.AfterExecution();
        }
    }


}
