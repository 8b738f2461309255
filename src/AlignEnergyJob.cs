/*
 * Aligns one energy level of a tileset. It sets the beam high voltage, builds starting optical
 * settings, fills any unset values from the microscope, moves to the tile and applies the
 * settings. It then runs an AutofunctionsJob subjob on that settings object. Afterwards it stores
 * the result as a correction relative to the reference energy and sends the absolute settings back
 * through SemParametersSynchronizer. When IsSubjob is false, it applies the tileset's basic
 * settings and turns the beam on itself. Before and after images are grabbed unless the aligning
 * type is Fast. A public running flag is set at the start of Execute and cleared in
 * AfterExecution.
 */
using Rendario.Common.Quantities;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Imaging;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class AlignEnergyJob : SemTileLayerJob
    {
        private AligningWorkingVariables w;
        /// <summary>
        /// Replaced by CreateNewAutofunctionJob for each alignment and cleared on abort.
        /// </summary>
        private AutofunctionsJob currentActiveAutofuncion;

        private const int maxAligningResolution = 8192; /// Align image is most of the time downsized by 0.9 (+ other factors). In case of tile are box shaped, max value of image can exceed maximum allowed value (8192).

        /// <summary>
        /// The parent AlignEnergiesJob sets this to true after it has already applied the basic
        /// settings and turned the beam on, so Execute skips those steps.
        /// </summary>
        public bool IsSubjob { get; set; }

        /// <summary>
        /// Set to "stepN", where N is the 1-based position of the energy in the aligning order;
        /// used as the prefix of the testing image file names.
        /// </summary>
        private string workTag = string.Empty;

        public AlignEnergyJob()
        {
            Name = "AlignEnergyJob";
            DisplayName = "Aligning Of Single Energy";
            IsSubjob = false;
        }

        private AlignEnergyJobParameters AlignParameters
        {
            get
            {
                return Parameters as AlignEnergyJobParameters;
            }
        }

        protected override void Execute()
        {
            Log.Info(this, $"Execute: {AlignParameters.Tileset.TilesetParameters.Name}");

            // The flag is set before base.Execute and cleared in AfterExecution.
            PublicStates.S.AligningOfSingleEnergyIsRunning.Set(true);

            base.Execute();

            // Mutates the tileset's own scan setting object before any other use, so the capped
            // resolution is also what the autofunction job receives as TilesetResolution.
            LimitResolution();

            w = AligningHelper.PrepareWorkingVariables(AlignParameters.Tileset);

            if (!IsSubjob)
            {
                AbortionPoint();
                /// make sure you have a beam , if no turn the high voltage on.
                MicroscopeManager.Imaging.SetBasicSettingsOfTilesetToMicroscope(AlignParameters.Tileset.OtherSettings, w.Quad);
                /// Turn PBScan on
                TurnBeamOn(AlignParameters.Tileset.OtherSettings.BeamType);
            }

            AbortionPoint();

            // IndexOf returns -1 when the energy is not in the permutation, which produces the tag
            // "step0".
            var align_order_index = w.EnergySettings.EnergyOrderingPermutation.ToList().IndexOf(AlignParameters.EnergyIndex);

            workTag = string.Format("step{0}", align_order_index + 1);

            /// align using autofunctions
            AlignEnergy(AlignParameters.EnergyIndex, w.EnergySettings);

            // Reads AFresults from the autofunction subjob that AlignEnergy just ran, so this call
            // must come after AlignEnergy.
            SendSettingsForEnergyBackToMaps(w.EnergySettings, AlignParameters.EnergyIndex, currentActiveAutofuncion.AFresults);
        }

        protected override void OnAbort()
        {
            base.OnAbort();
            // Acquisition is stopped even when no autofunction subjob exists yet.
            MicroscopeManager.Imaging.StopAcquiring(AlignParameters.Tileset.OtherSettings.BeamType);

            if (currentActiveAutofuncion == null)
            {
                return;
            }

            currentActiveAutofuncion.Stop(StopType.Abort);
            currentActiveAutofuncion = null;
        }

        public void SetParameters(AlignEnergyJobParameters pars)
        {
            Parameters = pars;
        }

        private void AlignEnergy(int energyIndex, EnergySettings aligning)
        {
            // Passed to every GrabImage call in this method.
            int retry = 1;
            double ev = aligning.EnergyLevels[energyIndex].HV.Value;

            SetActivityDescription("Aligning Energy ({0:0.0} [eV])", ev);
            STEP("  [+] Aligning Energy ({0} [eV]) ", ev);

            MicroscopeManager.SetBeamHighVoltage(w.BeamType, ev);

            AbsoluteOpticalSettings opt;

            // The reference energy starts from a clone of the current reference settings, so
            // changes to the working copy do not reach the stored reference object until it is
            // assigned back below.
            if (energyIndex == aligning.ReferenceEnergyIndex)
            {
                opt = (AbsoluteOpticalSettings)aligning.ReferenceEnergyOpticalSettings.Clone();
            }
            else
            {
                // Non-reference energies start from the reference settings history plus the
                // correction already stored for this energy.
                opt = CalculateStartingPointForAligning(aligning.Corrections[energyIndex], aligning.ReferenceEnergyOpticalSettingsHistory);
            }

            var workOpticalSettings = opt;

            /// Fill not-set values with current values from microscope
            FillMissingColumnSettingFromMicroscope(workOpticalSettings);

            // Make a copy
            var testingOpticalSettings = (AbsoluteOpticalSettings)workOpticalSettings.Clone();

            AbortionPoint();

            STEP("          Tile (Y={0}, X={1}) ", w.Tile.Index.Y, w.Tile.Index.X);
            STEP("          MoveStage: [{0}] [um]", w.Tile.Position * 1e6);

            // The view is moved to the tile position, taking the starting image shift into
            // account, before the HFW and the optical settings are applied.
            AcquisitionManager.MoveViewToXY_WithOrWithoutCorrection(w.Tile.Position, testingOpticalSettings.ImageShift, true, w.BeamType);

            MicroscopeManager.SetHfw(w.BeamType, new Length(w.TestingSettings.HFV));

            AbortionPoint();

            SetProgress(5); // report progress: curr_action=setting of work microscope settings

            STEP("          SetOpticalSettings: ");
            STEP(testingOpticalSettings.MakeInfo());

            AcquisitionManager.SetSemEnergyLevelOpticalSettings(testingOpticalSettings, w.BeamType, w.Quad);

            AbortionPoint();

            // A fixed one-second wait after applying the settings, with an abort check on each
            // side of it.
            System.Threading.Thread.Sleep(1000);

            AbortionPoint();

            /// Grab before alignment

            if (AlignParameters.AligningType != AligningType.Fast)
            {
                STEP("          Grab-before-autofunctions: {0}", w.TestingSettings.Info());

                // The "a" image records the state before the autofunctions run.
                AdornedImage ai = MicroscopeManager.Imaging.GrabImage(w.BeamType, w.TestingSettings, energyIndex, retry, w.Tile.Position.ScanRotation_Deg);
                // save before alignment data
                SaveTestingImage(ai, workTag, "a", energyIndex);
                SetProgress(10); // report progress: curr_action=grab before alignment [image saved]

                AbortionPoint();
            }

            /// align (using autofunctions)
            CreateNewAutofunctionJob(energyIndex, testingOpticalSettings);
            // The autofunction job received testingOpticalSettings as WorkOpticalSettings, and the
            // same object is read below to compute the correction.
            ExecuteSubjob(currentActiveAutofuncion);

            /// sync  REF set of optical settings is done at the end
            if (energyIndex == aligning.ReferenceEnergyIndex)
            {
                // For the reference energy the stored reference is replaced first, so its
                // correction is computed against its own aligned settings.
                aligning.ReferenceEnergyOpticalSettings = testingOpticalSettings;
            }

            // Only the difference from the reference is stored; SendSettingsForEnergyBackToMaps
            // and AlignEnergiesJob.SwitchToEnergy rebuild absolute values with CalculateAbsolute.
            var deltaOpticalSettings = OpticalSettingsHelper.CalculateRelative(aligning.ReferenceEnergyOpticalSettings, testingOpticalSettings);

            aligning.Corrections[energyIndex] = deltaOpticalSettings;

            STEP("          FinalSettings: {0}", w.TestingSettings.Info());

            /// Grab after alignment  
            if (AlignParameters.AligningType != AligningType.Fast)
            {
                STEP("          Grab-after-autofunctions: {0}", w.TestingSettings.Info());
                AdornedImage ai = MicroscopeManager.Imaging.GrabImage(w.BeamType, w.TestingSettings, energyIndex, retry, w.Tile.Position.ScanRotation_Deg);

                // save after alignment image
                SaveTestingImage(ai, workTag, "b", energyIndex);

                // The after image is also saved to the analysis folder, under a name built from
                // the energy value.
                SaveFinalTestImage(ai, ev);
            }


            // 95 matches the upper end of the 10–95 portion given to the autofunction job.
            SetProgress(95); // report progress: curr_action=grab after alignment [image saved]

            AbortionPoint();

            STEP("  [-] Aligning Energy");
        }

        /// <summary>
        /// Scales both sides by the same factor so the larger side becomes 8192 and the aspect
        /// ratio is kept; for example, 10000×5000 becomes 8192×4096 (integer arithmetic truncates).
        /// </summary>
        private void LimitResolution()
        {
            var tilsetScanSetting = AlignParameters.Tileset.TilesetParameters.ScanSetForSingleTile;

            if (tilsetScanSetting.Resolution.X > maxAligningResolution || tilsetScanSetting.Resolution.Y > maxAligningResolution)
            {
                var largerSide = Math.Max(tilsetScanSetting.Resolution.X, tilsetScanSetting.Resolution.Y);
                tilsetScanSetting.Resolution.X = tilsetScanSetting.Resolution.X * maxAligningResolution / largerSide;
                tilsetScanSetting.Resolution.Y = tilsetScanSetting.Resolution.Y * maxAligningResolution / largerSide;
            }
        }

        /// create autofunction job that will do autofocusing etc.
        private void CreateNewAutofunctionJob(int EnergyIndex, AbsoluteOpticalSettings workOpticalSettings)
        {
            // Unsubscribes the previous subjob so that it can no longer drive this job's progress.
            if (currentActiveAutofuncion != null)
            {
                currentActiveAutofuncion.ProgressChanged -= CurrentActiveAutofuncion_JobProgressChanged;
            }

            currentActiveAutofuncion = JobsFactory.Create<AutofunctionsJob>();
            currentActiveAutofuncion.ProgressChanged += CurrentActiveAutofuncion_JobProgressChanged;

            currentActiveAutofuncion.SetProgressPortion(10, 95); /// this controls how check of  continuous progress of alignment cycle is reported as fraction of whole tile progress calculation
            
            currentActiveAutofuncion.SetParameters(new AutofunctionsJobParameters(Parameters.TileLayerGuid, AlignParameters.AligningType)
            {
                RunsOnTileset = true,
                EnergyIndex = EnergyIndex,
                Autofunctions = AlignParameters.Autofunctions,
                WorkOpticalSettings = workOpticalSettings,
                BeamType = w.BeamType,
                ReferenceQuad = w.Quad,
                SelectedQuads = new List<int> { w.Quad },
                ReferenceEnergyIndex = AlignParameters.Tileset.EnergySettings.ReferenceEnergyIndex,
                TilesetName = AlignParameters.Tileset.TilesetParameters.Name,
                TilesetResolution = new Pair<int>(AlignParameters.Tileset.TilesetParameters.ScanSetForSingleTile.Resolution.X, AlignParameters.Tileset.TilesetParameters.ScanSetForSingleTile.Resolution.Y),
                AcquisitionPosition = w.Tile.Position,
                CurrentPhysicalPlane = AlignParameters.CurrentPhysicalPlane
            });
        }

        private void CurrentActiveAutofuncion_JobProgressChanged(object sender, double progress_0_100)
        {
            // Reads the progress from the field rather than from sender, so it reports whichever
            // autofunction job is current.
            SetProgress(currentActiveAutofuncion.ProgressForParent);
        }
        #region AuxiliaryFunctions

        /// <param name="postFix">zero or more occurences in the aligning test image's name</param>
        public void SaveTestingImage(AdornedImage testingImage, string prefix, string postFix, int energyIndex)
        {
            var dir = GetDirectoryForAligning();
            // The file name combines the workTag prefix, the energy index and the "a" or "b"
            // postfix.
            var fileName = DataStorageSettings.GetAligningImageFilename(prefix, energyIndex, postFix);

            global::Common.SimpleImageProcessing.ImageIO.Save(testingImage, Path.Combine(dir, fileName));
        }

        private string GetDirectoryForAligning()
        {
            return DataStorageSettings.GetTilesetAligningDataPath(AlignParameters.Tileset.Guid, AlignParameters.AligningType, AlignParameters.CurrentPhysicalPlane);
        }


        private void SendSettingsForEnergyBackToMaps(EnergySettings Aligning, int EnergyIndex, Dictionary<AutoFunctionInfo, AutofunctionResult> AFresults)
        {
            // Reference settings plus the stored correction give the absolute settings that are
            // sent back.
            var settings = OpticalSettingsHelper.CalculateAbsolute(Aligning.Corrections[EnergyIndex], Aligning.ReferenceEnergyOpticalSettings);

            SemParametersSynchronizer.UpdateEnergySettings(Parameters.TileLayerGuid, EnergyIndex, settings, AFresults, Aligning.OnlySelected);
        }



        /// <summary>
        /// Adds the correction to the base field by field; a null delta counts as an empty
        /// correction, and a null base throws.
        /// </summary>
        private AbsoluteOpticalSettings CalculateStartingPointForAligning(RelativeOpticalSettings delta, AbsoluteOpticalSettings basePoint)
        {
            var res = new AbsoluteOpticalSettings();

            if (basePoint == null) throw new Exception("basepoint must not be null");

            if (delta == null) delta = new RelativeOpticalSettings();

            res.SourceTilt = SafeAdd(basePoint.SourceTilt, delta.SourceTilt);
            res.Contrast = SafeAdd(basePoint.Contrast, delta.Contrast);
            res.Brightness = SafeAdd(basePoint.Brightness, delta.Brightness);
            res.WD = SafeAdd(basePoint.WD, delta.WD);
            res.LensAlign = SafeAdd(basePoint.LensAlign, delta.LensAlign);
            res.StigmatorCenteringX = SafeAdd(basePoint.StigmatorCenteringX, delta.StigmatorCenteringX);
            res.StigmatorCenteringY = SafeAdd(basePoint.StigmatorCenteringY, delta.StigmatorCenteringY);
            res.Stigmator = SafeAdd(basePoint.Stigmator, delta.Stigmator);
            res.ImageShift = basePoint.ImageShift + delta.ImageShift;

            return res;
        }

        /// <summary>
        /// Null acts as "no value": base 2.0 with a null delta gives 2.0, 2.0 plus 0.5 gives 2.5,
        /// and null with null stays null.
        /// </summary>
        private double? SafeAdd(double? inputbase, double? input2)
        {
            if (inputbase == null && input2 == null) return null;

            if (input2 == null) return inputbase.Value;

            if (inputbase == null) return input2.Value;

            return inputbase + input2;
        }

        /// <summary>
        /// Whenever at least one input is present, a new Pair is returned, so the result never
        /// shares an instance with either input.
        /// </summary>
        private Pair<double> SafeAdd(Pair<double> inputbase, Pair<double> input2)
        {
            if (inputbase == null && input2 == null) return null;

            if (input2 == null && inputbase != null) return new Pair<double>(inputbase.X, inputbase.Y);

            if (inputbase == null && input2 != null) return new Pair<double>(input2.X, input2.Y);

            return new Pair<double>(inputbase.X + input2.X, inputbase.Y + input2.Y);
        }

        private void FillMissingColumnSettingFromMicroscope(AbsoluteOpticalSettings opt)
        {
            // Reads the current microscope values, passing the image shift or a zero shift when
            // none is set yet.
            var valuesFromMicroscope = AcquisitionManager.ReadOpticalSettingsFromMicroscope(opt.ImageShift ?? new BeamShiftXYCorrection(0, 0), w.Quad, w.BeamType);

            if (opt.Contrast == null) opt.Contrast = valuesFromMicroscope.Contrast;
            if (opt.Brightness == null) opt.Brightness = valuesFromMicroscope.Brightness;
            if (opt.WD == null) opt.WD = valuesFromMicroscope.WD;
            if (opt.SourceTilt == null) opt.SourceTilt = valuesFromMicroscope.SourceTilt;
            if (opt.LensAlign == null) opt.LensAlign = valuesFromMicroscope.LensAlign;
            if (opt.StigmatorCenteringX == null) opt.StigmatorCenteringX = valuesFromMicroscope.StigmatorCenteringX;
            if (opt.StigmatorCenteringY == null) opt.StigmatorCenteringY = valuesFromMicroscope.StigmatorCenteringY;
            if (opt.Stigmator == null) opt.Stigmator = valuesFromMicroscope.Stigmator;
            // Image shift is filled last; the read above used zero in its place when it was unset.
            if (opt.ImageShift == null) opt.ImageShift = valuesFromMicroscope.ImageShift;
        }

        private void SaveFinalTestImage(AdornedImage testingImage, double Energy)
        {
            var dir = GetDirectoryForTestAfterAligning();
            DirUtils.CreateDirectoryForPathIfNeeded(dir);

            var fileName = DataStorageSettings.GetAligningFinalImageFilename(Energy);

            global::Common.SimpleImageProcessing.ImageIO.Save(testingImage, Path.Combine(dir, fileName));
        }

        private string GetDirectoryForTestAfterAligning()
        {
            // Analysis images go under a tileset subfolder keyed by TileLayerGuid, not under the
            // aligning data path keyed by the tileset Guid.
            return DataStorageSettings.GetTilesetSubDirPath(Parameters.TileLayerGuid, TilesetSubDirs.AligningAnalysis, VsVersion.v1);
        }

        protected override void AfterExecution()
        {
            base.AfterExecution();

            // Cleared here after base.AfterExecution, pairing with the set at the start of
            // Execute.
            PublicStates.S.AligningOfSingleEnergyIsRunning.Set(false);
        }
        #endregion


    }
}
