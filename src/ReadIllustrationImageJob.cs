/*
 * Grabs illustration images of one tileset at each selected beam energy, optionally correcting
 * position drift between energies, and saves them as JPEG files. SetParameters must come first: it
 * stores the parameters and takes the position-alignment settings that later size the coarse test
 * images and drive registration. Execute turns off auto zero beam shift for the run and restores
 * it in a finally block. It then builds the shared working variables w, optionally pushes the
 * tileset's other settings, ensures the beam is on and calls MakeFinalAcquisitionTest for progress
 * 10 to 90. That method visits energies in the tileset's ordering, switches to each selected one,
 * may apply a beam-shift correction from image registration, and grabs and saves a
 * resolution-limited final image. Finally the reference energy is reapplied when more than one
 * energy was listed.
 */
using Common.SimpleImageProcessing;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Maps.LoggingService;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Infrastructure;
using System;
using System.IO;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class ReadIllustrationImageJob : Job
    {
        public ReadIllustrationImageJob()
        {
            Name = "ReadIllustrationImageJob";
            DisplayName = "Reading Of Illustration Images";
        }

        private ReadIllustrationImageJobParameters pars = null;

        public void SetParameters(ReadIllustrationImageJobParameters pars)
        {
            this.pars = pars;

            // Selects the autofunction whose Name equals the position-alignment display name. Its
            // settings, read through IPositionAlignmentSettings, supply the coarse resolution and
            // dwell time in PrepareMicroscopeSettings and the registration settings in
            // MakeFinalAcquisitionTest.
            AutoFunctionInfo afInfo = AutofunctionsHelper.positionAlignmentInfo;

            var afDef = pars.Autofunctions.FirstOrDefault(x => x.Name == afInfo.DisplayName);
            stabilizationSettings = afDef.Settings as IPositionAlignmentSettings;
        }

        /// <summary>
        /// Filled by PrepareMicroscopeSettings during Execute and read by every helper afterwards
        /// for the beam type, quad, tile and testing settings, so none of those helpers may run
        /// before Execute has set it.
        /// </summary>
        private AligningWorkingVariables w;

        private IPositionAlignmentSettings stabilizationSettings = null;

        /// <summary>
        /// Read again from the SEM stabilization settings at the start of each Execute, so a change
        /// between runs takes effect on the next one.
        /// </summary>
        private bool doStabilization = false;

        /// <summary>
        /// Acquisition settings for the small position-testing images; built in
        /// PrepareMicroscopeSettings from the single-tile field of view and the stabilization
        /// resolution and dwell time.
        /// </summary>
        private AqSetting tileSettingsCoarse;

        private const int maxIllustrationImageResolution = 8192;

        protected override void Execute()
        {
            Log.Info(this, "Execute: " + pars.DisplayName);


            //Stabilization acquisition wants to stop auto zero beam shift
            //so we need to make a copy of this value and than set it up again
            bool useAutoZeroBeamShift = false;

            try
            {
                // Only a true value is recorded, so the finally block turns the feature back on
                // only if this job was the one that turned it off.
                if (MicroscopeManager.Stage.UseAutoZeroBeamShift == true)
                {
                    useAutoZeroBeamShift = true;
                    MicroscopeManager.Stage.UseAutoZeroBeamShift = false;
                }

                doStabilization = SemJobHelper.SemSettingsService.Settings.Stabilization.StabilizeToSem;

                STEP("  Tileset {0}", pars.Tileset.TilesetParameters.Name);
                w = PrepareMicroscopeSettings();

                if (pars.SendEnergySettings == true)
                {
                    MicroscopeManager.Imaging.SetBasicSettingsOfTilesetToMicroscope(pars.Tileset.OtherSettings, w.Quad);
                }


                // The beam is switched on only when it is off, so a beam that is already running
                // is not commanded again.
                if ((MicroscopeManager.IsBeamOn(pars.Tileset.OtherSettings.BeamType)) == false)
                {

                    SetActivityDescription("Turning beam on...");
                    MicroscopeManager.TurnBeam(pars.Tileset.OtherSettings.BeamType, true);
                }
                SetProgress(10);

                MakeFinalAcquisitionTest(w.EnergySettings, 10, 90);
                SetProgress(90);

                // The loop leaves the microscope at the last energy it processed. With more than
                // one listed energy, the reference energy's high voltage and optical settings are
                // reapplied in full, whatever SendEnergySettings says.
                if (pars.ListOfEnergyIndexesToCreateIllustrationImages.Count > 1)
                {
                    SwitchBackToReferenceEnergy(w.EnergySettings);
                }
                SetProgress(100);
                SetResult(JobResult.OK(null));
            }
            finally
            {
                if (useAutoZeroBeamShift == true)
                {
                    MicroscopeManager.Stage.UseAutoZeroBeamShift = true;
                }
            }
        }


        private void MakeFinalAcquisitionTest(EnergySettings A, int progressLeft, int progressRight)
        {
            int counter = 0;
            int q = this.w.Quad;

            double progressLeftLocal;
            double partNumber;

            SetActivityDescription("Grab Illustration Images");
            // The progress span is split evenly across the listed energies. With progress 10 to 90
            // and four energies partNumber is 20, so the second energy processed reports 36.67,
            // then 43.33, then 50.
            partNumber = (double)(progressRight - progressLeft) / pars.ListOfEnergyIndexesToCreateIllustrationImages.Count;

            //since the images in testfolder are ordered by energy we will use the same order so user can compare them 
            for (int f = 0; f < A.EnergyOrderingPermutation.Length; f++)
            {
                // Computed before counter is incremented, so the first selected energy starts at
                // offset 0. Skipped energies do not advance it.
                progressLeftLocal = counter * partNumber;

                AbortionPoint();

                //get energy index
                int energyIndex = A.EnergyOrderingPermutation[f];

                //skip energies that are defined as unused
                if (pars.ListOfEnergyIndexesToCreateIllustrationImages.Contains(energyIndex) == false)
                {
                    continue;
                }

                counter++;

                //get energy
                double energy = A.EnergyLevels[energyIndex].HV.Value;
                SetActivityDescription("Grab Image For Energy ({0:0.0} [eV])", energy);

                if (pars.SendEnergySettings == true)
                {
                    MicroscopeManager.SetHfw(w.BeamType, new Length(w.Tile.ParentTileset.TilesetParameters.TileHFV), false);
                }

                // When SendEnergySettings is true, SwitchToEnergy also sets the high voltage and
                // optical settings before moving the view. When it is false, it only moves the
                // view to the tile with that energy's image shift.
                SwitchToEnergy(A, energyIndex, !pars.SendEnergySettings);
                SetProgress(progressLeft + progressLeftLocal + partNumber / 3);

                //do position correction only if needed
                if (pars.DoPositionCorrection == true && A.EnergyLevels.Length > 1 && doStabilization == true)
                {
                    AdornedImage testingImage = null;
                    var image = DataStorage.LoadAligningImage("testGrab", pars.Tileset.TilesetParameters.Name, A.ReferenceEnergyIndex);
                    if (image != null || energyIndex == A.ReferenceEnergyIndex)
                    {
                        STEP("          Grab-position-testing-image: {0}", tileSettingsCoarse.Info());
                        testingImage = MicroscopeManager.Imaging.GrabImage(w.BeamType, tileSettingsCoarse, energyIndex, q, w.Tile.Position.ScanRotation_Deg);
                        DataStorage.StoreAligningImage(testingImage, "testGrab", pars.Tileset.TilesetParameters.Name, energyIndex);
                    }

                    if (image != null)
                    {
                        RegistrationInfo R = PositionAlignmentHelper.RegisterImages(image, testingImage, stabilizationSettings);
                        if (R.Successfull == true)
                        {
                            AbsoluteOpticalSettings TESampleImageSettings_new = OpticalSettingsHelper.CalculateAbsolute(A.Corrections[energyIndex], A.ReferenceEnergyOpticalSettings);
                            // The registered shift becomes a beam-shift correction with the Y
                            // component negated, applied at the tile position together with this
                            // energy's absolute image shift.
                            BeamShiftXYCorrection correction = new BeamShiftXYCorrection(R.ShiftInMeters.X, -R.ShiftInMeters.Y);
                            AcquisitionManager.ApplyCorrection_BeamShiftOnlyIfPossible(w.Tile.Position, TESampleImageSettings_new.ImageShift, correction, w.BeamType);
                        }
                    }
                }


                SetProgress(progressLeft + progressLeftLocal + partNumber / 3 * 2);

                // The HFW is reset to the tile HFV before every final grab, even when
                // SendEnergySettings is false and the earlier reset was skipped.
                MicroscopeManager.SetHfw(w.BeamType, new Length(w.Tile.ParentTileset.TilesetParameters.TileHFV), false);

                if (pars.SaveFinalImage)
                {
                    AqSetting resolutionLimitedTestingSettings = LimitResolution(w.TestingSettings, maxIllustrationImageResolution);

                    STEP("          Grab-final-testing-image: {0}", resolutionLimitedTestingSettings.Info());
                    AdornedImage ai = MicroscopeManager.Imaging.GrabImage(w.BeamType, resolutionLimitedTestingSettings, energyIndex, q, w.Tile.Position.ScanRotation_Deg);
                    SaveFinalTestImage(ai, energy);
                }


                SetProgress(progressLeft + progressLeftLocal + partNumber);
            }
        }

        /// <summary>
        /// Returns a copy scaled so that the larger side equals maxResolution, with the aspect
        /// ratio kept by integer arithmetic. For example, 16384x12288 with a limit of 8192 gives X
        /// = 16384*8192/16384 = 8192 and Y = 12288*8192/16384 = 6144. Settings within the limit
        /// come back as an unchanged copy.
        /// </summary>
        private static AqSetting LimitResolution(AqSetting testingSettings, int maxResolution)
        {
            AqSetting tmp = testingSettings.MakeCopy();

            if (tmp.Resolution.X > maxResolution || tmp.Resolution.Y > maxResolution)
            {
                var largerSide = Math.Max(tmp.Resolution.X, tmp.Resolution.Y);
                tmp.Resolution.X = tmp.Resolution.X * maxResolution / largerSide;
                tmp.Resolution.Y = tmp.Resolution.Y * maxResolution / largerSide;
            }

            return tmp;
        }

        private AligningWorkingVariables PrepareMicroscopeSettings()
        {
            var w = AligningHelper.PrepareWorkingVariables(pars.Tileset);

            // Coarse position-testing settings use the single tile's field of view, the width of
            // the stabilization resolution and the tileset's number of energies, with the dwell
            // time then overridden by the stabilization dwell time.
            this.tileSettingsCoarse = AqSetting.CreateAndFillMissing(pars.Tileset.ScanSetForSingleTile.HFV,
                                                                     pars.Tileset.ScanSetForSingleTile.VFV,
                                                                     this.stabilizationSettings.Resolution.Width, 0,
                                                                     pars.Tileset.EnergySettings.NumberOfEnergies);
            this.tileSettingsCoarse.DwellTime = this.stabilizationSettings.DwellTime;

            return w;
        }

        private void SaveFinalTestImage(AdornedImage testingImage, double Energy)
        {
            // Each image is saved as a JPEG named by its energy in the tileset's
            // position-correction subdirectory, and the directory is created first if it does not
            // exist.
            string dir = GetDirectoryForTestAfterAligning();
            string name = DataStorageSettings.GetAligningFinalImageFilename(Energy, ".jpg");

            DirUtils.CreateDirectoryForPathIfNeeded(dir);
            ImageIO.Save(testingImage, Path.Combine(dir, name));
        }

        private string GetDirectoryForTestAfterAligning()
        {
            return DataStorageSettings.GetTilesetSubDirPath(pars.Tileset.Guid, TilesetSubDirs.FullFrameOldWithPositionCorrection, VsVersion.VSv3);
        }

        private void SwitchBackToReferenceEnergy(EnergySettings energiesAligning)
        {
            SwitchToEnergy(energiesAligning, energiesAligning.ReferenceEnergyIndex, false);
        }

        /// <summary>
        /// Computes the absolute optical settings for the energy from its correction relative to
        /// the reference settings. It applies the high voltage and those settings only when
        /// onlyMove is false, then always moves the view to the tile using the energy's image
        /// shift, returning the result of that move.
        /// </summary>
        private bool SwitchToEnergy(EnergySettings A, int energyIndex, bool onlyMove)
        {
            var TESampleImageSettings_new = OpticalSettingsHelper.CalculateAbsolute(A.Corrections[energyIndex], A.ReferenceEnergyOpticalSettings);

            if (onlyMove == false)
            {
                MicroscopeManager.SetBeamHighVoltage(w.BeamType, A.EnergyLevels[energyIndex].HV.Value);
                AcquisitionManager.SetSemEnergyLevelOpticalSettings(TESampleImageSettings_new, w.BeamType, w.Quad);
            }

            // Move beam to the spot of current image and readjust to well focused and centered position
            var moveTo = AcquisitionManager.MoveViewToXY_WithOrWithoutCorrection(w.Tile.Position, TESampleImageSettings_new.ImageShift, true, w.BeamType);

            return moveTo;
        }

        protected override void AfterExecution()
        {
            base.AfterExecution();
        }
    }
}
