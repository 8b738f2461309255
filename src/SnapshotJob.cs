/*
 * Takes one image for a snapshot. It applies the optical and detector settings and may move the
 * stage. It then zeroes the beam shift, turns the beam on if needed and grabs the image. The
 * stored image is sent to Maps, and the field of view that comes back is saved on the parameters.
 * The HFW read before the grab fills in a requested HFV of zero or less, and it is restored
 * afterwards if the grab changed it. SetParameters must be called before Execute or any abort,
 * since both read pars.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Common.Metadata;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class SnapshotJob : Job
    {
        /// <summary>
        /// Quad and AcquisitionSettings are used without checks. OpticalSettings, Quad.Detector and
        /// Position may be null, which skips their steps.
        /// </summary>
        private SnapshotJobParameters pars;

        public SnapshotJob()
        {
            Name = "SnapshotJob";
            DisplayName = "SE Acquisition";
        }

        public void SetParameters(SnapshotJobParameters parameters)
        {
            pars = parameters;
        }

        protected override void Execute()
        {
            Log.Info(this, "Execute: " + Name);

            //Set acquisition parameters
            if (pars.OpticalSettings != null)
            {
                SetActivityDescription("Setting optical settings...");
                AcquisitionManager.SetSemEnergyLevelOpticalSettings(pars.OpticalSettings, pars.BeamType, pars.Quad.Index);
            }

            // Progress goes to 5, then 10, then 100; nothing between the grab and completion
            // reports progress.
            SetProgress(5);

            //Block UI moves while we're doing acquisition
            MicroscopeManager.Stage.ClearUIPositionCorrections();

            if (pars.Quad.Detector != null)
            {
                SetActivityDescription("Setting detector settings...");
                MicroscopeManager.Imaging.SetDetector(pars.BeamType, pars.Quad.Index, pars.Quad.Detector);
            }

            SetProgress(10);


            //Specific for snapshot
            AbortionPoint();

            if (pars.Position != null)
            {
                //We have to ensure we're in the sight position before setting beam shift
                SetActivityDescription("Ensuring sight position...");

                MicroscopeManager.Stage.EnsureSightPosition(pars.BeamType);

                SetActivityDescription("Moving stage...");

                //Move the stage to a position
                MicroscopeManager.Stage.MoveTo(pars.Position.Value, SemPositionParameters.GetAcquisitionNoCorrection(pars.BeamType));
            }

            SetActivityDescription("Zeroing beamshift...");
            // This runs whether or not the stage moved.
            MicroscopeManager.Stage.SetBeamShift(pars.BeamType, new Pair<double>(0, 0));


            //we need this later to reset the HFW. Since RENDARIO software changes the HVW value when ROI changes
            var hfwBeforeAdjustments = MicroscopeManager.GetHfw(pars.BeamType);
            // A value of zero or less means "use the current HFW": for example, -1 is replaced by
            // the value read just above.
            if (pars.AcquisitionSettings.HFV <= 0)
                pars.AcquisitionSettings.HFV = hfwBeforeAdjustments;

            if (!MicroscopeManager.IsBeamOn(pars.BeamType))
            {
                SetActivityDescription("Turning beam on...");
                MicroscopeManager.TurnBeam(pars.BeamType, true);
            }

            SetActivityDescription("Acquiring snapshot...");
            AbortionPoint();
            // Abortion points sit on both sides of the grab, and OnAbort stops acquiring on the
            // same beam type.
            var image = MicroscopeManager.Imaging.GrabImage(pars.BeamType, pars.AcquisitionSettings, 0, pars.Quad.Index);
			AbortionPoint();

			// save acquired image
			string finalImageLocation = DataStorage.StoreSnapshotImage(image, pars.CutIndex);
            // The imaging side is told the final stored path, not a temporary one.
            MicroscopeManager.Imaging.OnImageSaved(finalImageLocation);

            // send snapshot to maps
            pars.Fov = SendSnapshotToMapsCore(finalImageLocation, pars.BeamType);

            // This is an exact floating-point comparison, so any difference at all triggers the
            // restore.
            if(hfwBeforeAdjustments != MicroscopeManager.GetHfw(pars.BeamType))
            {
                // revert to old HFW because the HFW setting changes on ROI change.
                // dont restore the ROI because it will reduce the quad size to the old one
                MicroscopeManager.SetHfw(pars.BeamType, hfwBeforeAdjustments, false);
            } 

            SetProgress(100);
            SetResult(JobResult.OK());
        }

        private FovRectangle SendSnapshotToMapsCore(string finalImageLocation, BeamType beamType)
        {
            Log.Trace(this, "[+] send snapshot to maps");

            // Position is read without correction for the snapshot's beam type. HFW and scan
            // rotation come from properties that take no beam type.
            var stagePosition = MicroscopeManager.Stage.GetCurrentStagePosition(SemPositionParameters.GetAcquisitionNoCorrection(pars.BeamType));
            var hfw = MicroscopeManager.Hfw;
            var scanRotation = MicroscopeManager.ScanRotationAngle;
            var beamHighVoltage = MicroscopeManager.GetBeamHighVoltage(pars.BeamType);
            // The caller stores this field of view on pars.Fov.
            var fov = SemParametersSynchronizer.SendSnapshotToMaps(finalImageLocation, beamType, stagePosition, hfw, scanRotation, beamHighVoltage);

            Log.Trace(this, "[-] send snapshot to maps");

            return fov;
        }

        protected override void OnAbort()
        {
            // This reads the beam type from pars, so SetParameters must have run first.
            MicroscopeManager.Imaging.StopAcquiring(pars.BeamType);
        }

        protected override void AfterExecution()
        {
            // Adds nothing to the base; HFW restoring happens inside Execute instead.
            base.AfterExecution();
        }
    }
}
