/*
 * Acquires one tileset at a single beam energy and keeps its drift corrections. SetParameters must
 * run first, because Execute and every helper read the stored parameters and the beam type,
 * reference quad and stabilization settings copied from them. Execute only creates the subjobs, so
 * derived jobs call it before using them. The helpers then switch voltage and optics, run
 * alignments, turn image registration shifts into beam-shift corrections and run external pre- and
 * post-acquisition actions. The long-term correction in the parameters is summed across calls and
 * persisted after each update, and OnAbort cancels whichever external action is running.
 */
using System;
using System.Linq;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Infrastructure;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.Acquisition;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Plugin.SEM.Interfaces;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public abstract class EnergyAcquisitionJob : Job
    {
        private BeamShiftXYCorrection previousCorrection;
        /// <summary>
        /// Zero-based plane indices, set by SetIndexOfPhysicalPlane from cut numbers minus one;
        /// they decide which stored reference images exist.
        /// </summary>
        protected int indexOfPhysicalPlane;
        protected int indexOfFirstPhysicalPlane;

        protected EnergyAcquisitionJobParameters pars;
        protected MultiQuadGrabJob multiQuadGrabJob;
        protected AutofunctionsJob localAlignmentsJob;
        protected AutofunctionsJob oneTimeAlignmentsJob;
        protected FocusJob focusJob;

        protected BeamType beamType;
        protected int referenceQuadIndex;
        protected EnergyLevel energyLevel;

        /// <summary>
        /// Built in PrepareMicroscope for the small stabilization test image; null until then.
        /// </summary>
        protected AqSetting tileSettingsCoarse;
        /// <summary>
        /// Taken from the position-alignment autofunction entry when one is present, otherwise a
        /// default instance, so later reads have settings to use.
        /// </summary>
        protected IPositionAlignmentSettings stabilizationSettings;

        /// <summary>
        /// Non-null only while an external action runs, so OnAbort can cancel that action.
        /// </summary>
        private System.Threading.CancellationTokenSource externalAcquisitionCancellationSource;

        public EnergyAcquisitionJob()
        {
        }

        public void SetParameters(EnergyAcquisitionJobParameters pars)
        {
            this.pars = pars;
            beamType = pars.OtherSettings.BeamType;
            referenceQuadIndex = pars.OtherSettings.ReferenceQuad.Index;
            energyLevel = pars.EnergyLevel;

            var af = AutofunctionsHelper.positionAlignmentInfo;
            // The position-alignment entry is found by its display name; the first match wins.
            var i = pars.Autofunctions.FirstOrDefault(x => x.Name == af.DisplayName);
            if (i != null)
                this.stabilizationSettings = i.Settings as IPositionAlignmentSettings;
            else
                this.stabilizationSettings = new PositionAlignmentSettings();
        }

        /// <summary>
        /// New subjob instances are created on every Execute; the grab job's empty parameters are
        /// replaced for each tile before it runs.
        /// </summary>
        protected void BindSubjobs()
        {
            multiQuadGrabJob = JobsFactory.Create<MultiQuadGrabJob>();
            multiQuadGrabJob.SetParameters(new MultiQuadGrabJobParameters());
            focusJob = JobsFactory.Create<FocusJob>();

            localAlignmentsJob = JobsFactory.Create<AutofunctionsJob>();
            oneTimeAlignmentsJob = JobsFactory.Create<AutofunctionsJob>();
        }

        protected void ExecuteOneTimeAlignments(Tile tile, double progress, double progressAfterJob)
        {
            ExecuteAlignments(tile, progress, progressAfterJob, oneTimeAlignmentsJob, AligningType.Once);
        }

        protected void ExecuteTileAlignments(Tile tile, double progress, double progressAfterJob)
        {
            ExecuteAlignments(tile, progress, progressAfterJob, localAlignmentsJob, AligningType.Local);
        }

        /// <summary>
        /// Sets the field width to the tile's HFV, runs the autofunctions subjob for this tile
        /// within the progress range [progress, progress + progressAfterJob], and then runs the
        /// matching external autofunctions after the built-in ones.
        /// </summary>
        private void ExecuteAlignments(Tile tile, double progress, double progressAfterJob, AutofunctionsJob job, AligningType aligningType)
        {
            MicroscopeManager.SetHfw(beamType, new Length(tile.AQSettings.HFV));
            job.SetParameters(new AutofunctionsJobParameters(pars.TileLayerGuid, aligningType)
            {
                RunsOnTileset = true,
                Autofunctions = pars.Autofunctions,
                EnergyIndex = pars.EnergyIndex,
                BeamType = beamType,
                ReferenceQuad = referenceQuadIndex,
                SelectedQuads = pars.OtherSettings.Quads.Select(q => q.Index).ToList(),
                ReferenceEnergyIndex = pars.ReferenceEnergyIndex,
                TilesetName = pars.TilesetName,
                TilesetResolution = new Pair<int>(tile.AQSettings.Resolution.X, tile.AQSettings.Resolution.Y),
                WorkOpticalSettings = pars.OpticalSettings,
                AcquisitionPosition = tile.Position,
                TileCoord = new TileCoord()
                { Column = tile.Index.X, Row = tile.Index.Y },
                SelectedTileLists = pars.SelectedTileLists
            });
            job.SetProgressPortion(progress, progress + progressAfterJob);
            ExecuteSubjob(job);

            // Once alignments trigger only BeforeTileSet external autofunctions, and Local
            // alignments trigger only AfterTile ones; other pairings are skipped.
            foreach (var exAq in SemApi.Current.ExternalAutoFunctionsService.GetExternalAutoFunctions(pars.TileLayerGuid))
            {
                if ((aligningType == AligningType.Once && exAq.AutoFunctionFrequency == AutoFunctionFrequency.BeforeTileSet) ||
                    aligningType == AligningType.Local && exAq.AutoFunctionFrequency == AutoFunctionFrequency.AfterTile)
                {
                    exAq.Execute(pars.TileLayerGuid);
                }
            }
        }

        protected override void Execute()
        {
            BindSubjobs();
        }

        protected MultiQuadGrabJobParameters CreateMultiQuadJobParameters(TileInfo tileInfo)
        {
            return new MultiQuadGrabJobParameters()
            {
                TileLayerGuid = pars.TileLayerGuid,
                AcquisitionSettings = pars.AcquisitionSettings,
                BeamType = beamType,
                Quads = pars.OtherSettings.Quads,
                TileInfo = tileInfo,
                TotalNumberOfEnergies = pars.TotalNumberOfEnergies,
                IsLast = pars.IsLast,
                FocusJobSettings = pars.FocusJobSettings,
                UseLongTermDriftCorrection = pars.UseLongTermDriftCorrection,
                JobType = pars.JobType
            };
        }

        protected void PrepareMicroscope()
        {
            // Needs at least one tile, because First throws on an empty list; the field of view
            // comes from the first tile, and resolution, dwell time and frame count come from the
            // stabilization settings.
            var tileSettingsFine = pars.Tiles.First().AQSettings;
            tileSettingsCoarse = AqSetting.CreateAndFillMissing(tileSettingsFine.HFV, tileSettingsFine.VFV, stabilizationSettings.Resolution.Width, 0, pars.TotalNumberOfEnergies);
            tileSettingsCoarse.DwellTime = stabilizationSettings.DwellTime;
            tileSettingsCoarse.UseNumberOfFrames = true;
            tileSettingsCoarse.ReferenceNumberOfFrames = stabilizationSettings.NumberOfFrames;

            SetActivityDescription("Setting microscope...");

            SwitchEnergiesSmartly();

            if (pars.OtherSettings != null)
                MicroscopeManager.Imaging.SetBasicSettingsOfTilesetToMicroscope(pars.OtherSettings, referenceQuadIndex);
        }

        /// <summary>
        /// Chooses the voltage path. With no energies it keeps the tool's current voltage. It
        /// switches directly when there is one energy, when the reference is the last energy, or
        /// when this energy comes before the reference. Otherwise it first goes up to the reference
        /// energy if the beam is below it. Example: beam at 1 kV, reference 5 kV, target 3 kV gives
        /// 5 kV then 3 kV; a beam at 10 kV goes straight to 3 kV.
        /// </summary>
        private void SwitchEnergiesSmartly()
        {
            SetActivityDescription("Setting optical settings...");

            if (pars.TotalNumberOfEnergies == 0)
            {
                var hv = MicroscopeManager.GetBeamHighVoltage(beamType);
                Maps.LoggingService.Log.Trace(this, $"No energy specified, using energy from tool: {hv:0} [V]");
            }
            else if (pars.TotalNumberOfEnergies == 1 || pars.ReferenceEnergyIndex == pars.TotalNumberOfEnergies - 1 || pars.EnergyIndex < pars.ReferenceEnergyIndex)
            {
                SwitchEnergy(pars.OpticalSettings, pars.EnergyLevel.HV.Value);
            }
            else
            {
                var toHv = pars.ReferenceEnergyLevel.HV.Value;
                var fromHv = MicroscopeManager.GetBeamHighVoltage(beamType);

                // Voltages the helper treats as equal count as already at the reference, so no
                // extra switch is made.
                if (!global::Plugin.SEM.Infrastructure.Utils.AreVoltagesTheSame(fromHv, toHv) && fromHv < toHv)
                {
                    SwitchEnergy(pars.ReferenceOpticalSettings, pars.ReferenceEnergyLevel.HV.Value);
                }

                SwitchEnergy(pars.OpticalSettings, pars.EnergyLevel.HV.Value);
            }
        }

        /// <summary>
        /// Sets the voltage before applying optics; a null optical settings value leaves the optics
        /// untouched.
        /// </summary>
        private void SwitchEnergy(AbsoluteOpticalSettings opticalSettings, double hv)
        {
            Maps.LoggingService.Log.Trace(this, $"Setting energy to: {hv:0} [V]");
            MicroscopeManager.SetBeamHighVoltage(beamType, hv);
            if (opticalSettings != null)
                AcquisitionManager.SetSemEnergyLevelOpticalSettings(opticalSettings, beamType, referenceQuadIndex);
        }

        public void SetIndexOfPhysicalPlane(int currentCutPlane, int firstCutPlane)
        {
            indexOfPhysicalPlane = currentCutPlane - 1;
            indexOfFirstPhysicalPlane = firstCutPlane - 1;
        }
        public bool IsFirstSlice {  get { return indexOfPhysicalPlane == indexOfFirstPhysicalPlane; } }

        /// <summary>
        /// Offset is a cut step, usually zero or negative; a stored image is loadable only if the
        /// cut stays at or after the first plane. Example: plane 4, first 2, offset -3 gives 1, so
        /// false.
        /// </summary>
        protected bool CanLoadStoredImageForCut(int offset)
        {
            var cutIndex = indexOfPhysicalPlane + offset;
            return cutIndex >= indexOfFirstPhysicalPlane;
        }

        protected global::Common.SimpleImageProcessing.RegistrationInfo RegisterImages(Rendario.Imaging.AdornedImage refImage, Rendario.Imaging.AdornedImage testImage)
        {
            return PositionAlignmentHelper.RegisterImages(refImage, testImage, stabilizationSettings);
        }

        /// <summary>
        /// Adds the registration X shift to the tile's previous correction and subtracts the Y
        /// shift. Example: previous (1.0, 2.0) µm and shift (0.5, 0.5) µm give (1.5, 1.5) µm.
        /// </summary>
        public BeamShiftXYCorrection GetCorrection(global::Common.SimpleImageProcessing.RegistrationInfo registrationResult, Tile tile)
        {
            var correction = new BeamShiftXYCorrection(
                tile.LastCorrection.DeltaX + registrationResult.ShiftInMeters.X,
                tile.LastCorrection.DeltaY - registrationResult.ShiftInMeters.Y);

            return correction;
        }

        /// <summary>
        /// Same arithmetic as the tile overload, but based on the tileset-level overview
        /// correction.
        /// </summary>
        public BeamShiftXYCorrection GetCorrection(global::Common.SimpleImageProcessing.RegistrationInfo registrationResult)
        {
            var correction = new BeamShiftXYCorrection(
                pars.LastOverviewCorrection.DeltaX + registrationResult.ShiftInMeters.X,
                pars.LastOverviewCorrection.DeltaY - registrationResult.ShiftInMeters.Y);

                return correction;
        }

        /// <summary>
        /// The whole new correction, not only the registration shift, is added to the long-term
        /// correction. The tile keeps it as LastCorrection only when lastCorrection is true, and
        /// the result is stored with the tile index.
        /// </summary>
        public void ApplyCalculatedCorrection(global::Common.SimpleImageProcessing.RegistrationInfo registrationResult, Tile tile, bool lastCorrection)
        {
            var correction = GetCorrection(registrationResult, tile);
            pars.LongTermCorrection.DeltaX += correction.DeltaX;
            pars.LongTermCorrection.DeltaY += correction.DeltaY;

            if (lastCorrection)
                tile.LastCorrection = correction;

            Maps.LoggingService.Log.Trace(this, $"Updated last tile correction: {correction}.");
            Maps.LoggingService.Log.Trace(this, $"Updated Long term correction: {pars.LongTermCorrection}.");

            SemParametersSynchronizer.StoreDriftCorrection(pars.TileLayerGuid, pars.LongTermCorrection, tile.LastCorrection,
                tile.Index);
        }

        /// <summary>
        /// The new overview correction replaces the previous one and is added to the long-term sum
        /// before both are stored.
        /// </summary>
        public void ApplyCalculatedCorrection(global::Common.SimpleImageProcessing.RegistrationInfo registrationResult)
        {
            previousCorrection = pars.LastOverviewCorrection;
            pars.LastOverviewCorrection = GetCorrection(registrationResult);
            Maps.LoggingService.Log.Trace(this, $"Updated last tileset correction: {pars.LastOverviewCorrection}.");
            pars.LongTermCorrection.DeltaX += pars.LastOverviewCorrection.DeltaX;
            pars.LongTermCorrection.DeltaY += pars.LastOverviewCorrection.DeltaY;

            Maps.LoggingService.Log.Trace(this, $"Updated Long term correction: {pars.LongTermCorrection}.");

            SemParametersSynchronizer.StoreDriftCorrection(pars.TileLayerGuid, pars.LongTermCorrection, pars.LastOverviewCorrection);
        }

        /// <summary>
        /// Stops the beam's acquisition and cancels any running external action.
        /// </summary>
        protected override void OnAbort()
        {
            MicroscopeManager.Imaging.StopAcquiring(beamType);
            try
            {
                // The source is disposed when its using block ends but cleared only afterwards, so
                // Cancel can hit a disposed source in that gap; that exception is ignored.
                externalAcquisitionCancellationSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }
        }

        protected void MoveToTileWithOrWithoutCorrection(AcquisitionPosition position, Tileset tileset)
        {
            SetActivityDescription("{0}", string.Format("Moving to {0} with energy correction {1} applied {2}",
                position, pars.OpticalSettings.ImageShift, pars.UseInitialCorrection)
                + string.Format(" and long term correction {0} applied {1}.",
                                tileset.LongTermCorrection, pars.UseLongTermDriftCorrection));

            var correctionToUse = GetCorrectionToUse(tileset);
            AcquisitionManager.MoveViewToXY_WithOrWithoutCorrection(position, correctionToUse, true, beamType);
        }

        /// <summary>
        /// Starts at zero and adds the energy image shift and the tileset's long-term drift, each
        /// only when its flag is set.
        /// </summary>
        protected BeamShiftXYCorrection GetCorrectionToUse(Tileset tileset)
        {
            var correction = new BeamShiftXYCorrection(0, 0);

            if (pars.UseInitialCorrection)
            {
                correction += pars.OpticalSettings.ImageShift;
            }

            if (pars.UseLongTermDriftCorrection)
            {
                correction += tileset.LongTermCorrection;
            }

            return correction;
        }

        /// <summary>
        /// Runs the actions one after another. Each gets a fresh cancellation source published in
        /// the field for OnAbort, and its description events are forwarded while it runs.
        /// </summary>
        protected void PerformExternalTileSetPreAcquisitionActions(Guid tileLayerGuid)
        {
            var extAcqActions = SemApi.Current.ExternalActionService.GetExternalAcquisitionActions(tileLayerGuid);

            foreach (var act in extAcqActions)
            {
                try
                {
                    using (externalAcquisitionCancellationSource = new System.Threading.CancellationTokenSource())
                    {
                        act.CurrentActivityDescriptionChanged += ExternalAction_CurrentActivityDescriptionChanged;
                        act.PerformTileSetPreAcquisitionAction(tileLayerGuid, externalAcquisitionCancellationSource.Token);
                    }

                    // Cleared after disposal so OnAbort does not cancel a finished action's
                    // source.
                    externalAcquisitionCancellationSource = null;
                }
                finally
                {
                    // Unsubscribes even when the action throws, so a failed action no longer
                    // updates this job's description.
                    act.CurrentActivityDescriptionChanged -= ExternalAction_CurrentActivityDescriptionChanged;
                }
            }
        }

        protected void PerformExternalTileSetPostAcquisitionActions(Guid tileLayerGuid,
                                                                    SemAcquisitionResult semAcquisitionResult)
        {
            var extAcqActions = SemApi.Current.ExternalActionService.GetExternalAcquisitionActions(tileLayerGuid);

            foreach (var act in extAcqActions)
            {
                try
                {
                    using (externalAcquisitionCancellationSource = 
                            new System.Threading.CancellationTokenSource())
                    {
                        act.CurrentActivityDescriptionChanged += 
                                    ExternalAction_CurrentActivityDescriptionChanged;
                        act.PerformTileSetPostAcquisitionAction(tileLayerGuid, 
                            semAcquisitionResult, externalAcquisitionCancellationSource.Token);
                    }

                    // Cleared after disposal, as in the pre-acquisition loop.
                    externalAcquisitionCancellationSource = null;
                }
                finally
                {
                    act.CurrentActivityDescriptionChanged -= ExternalAction_CurrentActivityDescriptionChanged;
                }
            }
        }

        /// <summary>
        /// The text is passed as the format argument, not as the format string, so braces in it are
        /// not read as placeholders.
        /// </summary>
        private void ExternalAction_CurrentActivityDescriptionChanged(object sender, string e)
        {
            SetActivityDescription("{0}", e);
        }

    }
}
