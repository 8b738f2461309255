/*
 * Runs an SE preview acquisition over a list of tiles and reports each stored image to Maps.
 * Execute runs the base tile-layer setup first, then applies the optional optical, detector, other
 * and high-voltage settings with progress and abort checks between steps. Next it records the
 * current HFW, scan rotation, stage position and beam shift, zeroes the beam shift and turns the
 * beam on. Each tile then goes through a stage move, a grab, a snapshot store and a report through
 * SendPreviewImageToMapsCore. The recorded settings are written back only if
 * ReturnToOriginalSettings is true. OnAbort stops any acquisition in progress on the job's beam
 * type.
 */
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using System;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class PreviewTilesJob : SemTileLayerJob
    {
        /// <summary>
        /// Yields null when Parameters holds a different type, so SetParameters must be given a
        /// PreviewTilesJobParameters before Execute or OnAbort, both of which dereference it
        /// without a check.
        /// </summary>
        private PreviewTilesJobParameters PreviewParameters
        {
            get { return Parameters as PreviewTilesJobParameters; }
        }

        public PreviewTilesJob()
        {
            Name = "PreviewJob";
            DisplayName = "SE Acquisition";
        }


        public void SetParameters(PreviewTilesJobParameters parameters)
        {
            Parameters = parameters;
        }

        protected override void Execute()
        {
            Log.Info(this, "Execute: " + Parameters.DisplayName);
            base.Execute();

            // set optical settings estimations (brightness/contrast) for SE
            if (PreviewParameters.OpticalSettings != null)
            {
                SetActivityDescription("Setting optical settings...");
                AcquisitionManager.SetSemEnergyLevelOpticalSettings(PreviewParameters.OpticalSettings, PreviewParameters.BeamType, PreviewParameters.Quad.Index);
            }

            SetProgress(5);
            AbortionPoint();

            SemParametersSynchronizer.RefreshChannels(PreviewParameters.TileLayerGuid);

            // set specific detector
            if (PreviewParameters.Quad.Detector != null)
            {
                SetActivityDescription("Setting detector settings...");
                MicroscopeManager.Imaging.SetDetector(PreviewParameters.BeamType, PreviewParameters.Quad.Index, PreviewParameters.Quad.Detector);
            }

            SetProgress(10);
            AbortionPoint();

            // set if needed scanrotation with autoDAC off
            if (PreviewParameters.OtherSettings != null)
            {
                MicroscopeManager.Imaging.SetBasicSettingsOfTilesetToMicroscope(PreviewParameters.OtherSettings, PreviewParameters.Quad.Index);
            }

            // The high voltage is set only when an energy level is supplied; otherwise the beam
            // keeps whatever voltage it already has.
            var energyLevel = PreviewParameters.EnergyLevel;
            if (energyLevel != null)
            {
                STEP("          SetEnergy({0} [V]) ", energyLevel.HV.Value);
                MicroscopeManager.SetBeamHighVoltage(PreviewParameters.BeamType, energyLevel.HV.Value);
            }

            SetProgress(15);
            AbortionPoint();


            // Each tile gets an equal share of 85 progress points. With 17 tiles partNumber is 5,
            // so tile 3 starts at 10 + 2*5 = 20, shows 22.5 before its grab, 24.75 after storing
            // and 25 when done. With no tiles the loop never runs, so the division result is never
            // used.
            double partNumber = 85.0 / PreviewParameters.Tiles.Count;
            int counter = 0;

            // Store settings to be able to return to them
            var orgHfw = MicroscopeManager.GetHfw(PreviewParameters.BeamType);
            var orgRotation = MicroscopeManager.GetScanRotationDeg(PreviewParameters.BeamType);
            var orgPosition = MicroscopeManager.Stage.GetCurrentStagePosition(SemPositionParameters.AcquisitionNoCorrection);
            var orgBeamShift = MicroscopeManager.Stage.GetBeamShift(PreviewParameters.BeamType);
           

            // Zero Beamshift
            SetActivityDescription("Zeroing beamshift...");
            // Every tile is grabbed with zero beam shift. The original shift comes back only
            // through the restore block.
            MicroscopeManager.Stage.SetBeamShift(PreviewParameters.BeamType, new Pair<double>(0, 0));
            TurnBeamOn(PreviewParameters.BeamType);

            foreach (var tile in PreviewParameters.Tiles)
            {
                counter++;
                double progressBefore = 10 + (counter - 1) * partNumber;
                double progressAfter = progressBefore + partNumber;

                SetProgress(progressBefore + (0.5 * (progressAfter - progressBefore)));

                STEP("          Tile (Y={0}, X={1}) ", tile.Index.Y, tile.Index.X);

                //move to the tile position
                STEP("          MoveStage: [{0}] [um]", (Pair<double>)tile.Position * 1e6);
                MicroscopeManager.Stage.MoveTo(tile.Position.ToBasePosition(), SemPositionParameters.GetAcquisitionNoCorrection(PreviewParameters.BeamType));
                SetActivityDescription("Acquiring preview...");
                AbortionPoint();

                // Each tile's HFV and VFV are written onto the result of MakeCopy rather than onto
                // PreviewSettings itself, so the shared parameters keep their template values from
                // one tile to the next.
                var previewSettings = PreviewParameters.PreviewSettings.MakeCopy();
                previewSettings.HFV = tile.AQSettings.HFV;
                previewSettings.VFV = tile.AQSettings.VFV;

                var image = MicroscopeManager.Imaging.GrabImage(PreviewParameters.BeamType, previewSettings, PreviewParameters.EnergyIndex, PreviewParameters.Quad.Index, PreviewParameters.ScanRotation);

                AbortionPoint();

                //store image and send message to index (import) it
                string storedImage = DataStorage.StoreSnapshotImage(image, PreviewParameters.CutIndex);

                SetProgress(progressBefore + 0.95 * partNumber);
                SendPreviewImageToMapsCore(tile, storedImage);
                AbortionPoint();

                SetProgress(progressBefore + 1.0 * partNumber);
            }

            // Return to Original settings
            if(PreviewParameters.ReturnToOriginalSettings == true)
            {
                MicroscopeManager.SetHfw(PreviewParameters.BeamType, orgHfw, false);
                MicroscopeManager.SetScanRotationDeg(PreviewParameters.BeamType, orgRotation);
                MicroscopeManager.Stage.MoveTo(orgPosition, SemPositionParameters.AcquisitionNoCorrection);
                MicroscopeManager.Stage.SetBeamShift(PreviewParameters.BeamType, orgBeamShift);
            }
            SetProgress(100);

            SetResult(JobResult.OK(null));
        }

        /// <summary>
        /// Reports the stage position read back after the move, not tile.Position. Maps therefore
        /// receives where the stage actually is, together with the tileset Guid, the tile's HFV and
        /// the stored file path.
        /// </summary>
        protected void SendPreviewImageToMapsCore(Tile tile, string finalImageLocation)
        {
            Log.Trace(this, "[+] preview image to maps");

            var pos = MicroscopeManager.Stage.GetCurrentStagePosition(SemPositionParameters.GetAcquisitionNoCorrection(PreviewParameters.BeamType));

            SemParametersSynchronizer.SendPreviewImageToMaps(tile.ParentTileset.Guid, pos, tile.AQSettings.HFV, finalImageLocation);

            Log.Trace(this, "[-] preview image to maps");
        }

        /// <summary>
        /// Stops acquisition on the configured beam type so a grab in progress can end when the job
        /// is aborted.
        /// </summary>
        protected override void OnAbort()
        {
            MicroscopeManager.Imaging.StopAcquiring(PreviewParameters.BeamType);
        }

        protected override void AfterAbortException()
        {
            base.AfterAbortException();
        }
    }
}
