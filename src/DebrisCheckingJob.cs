/*
 * Checks the freshly cut block face for debris and, when it finds some, runs knife-clearing
 * sub-jobs until an image looks clear or the allowed tries run out. SetAlgorithmSettings and
 * SetParameters must both run before Execute, because Execute reads algSet and pars without
 * checks. Execute sets up the microscope for the first debris-enabled tileset, then loops: grab
 * and save an image, reload it with the last-clear reference, compare through DebrisEvaluator,
 * then either store the image as the new reference or run DebrisTryRemoveByKnifeJob. The reference
 * image and an INI file holding its plane number live in the tileset's debris directory and carry
 * state between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class DebrisCheckingJob : Job
    {
        #region Fields

        private DebrisCheckingParameters pars;
        private global::Plugin.SEM.Interfaces.IDebrisAnalysisSettings algSet;
        /// <summary>
        /// True when this run starts at the job's first cut plane, and SetParameters recomputes it.
        /// While it is true, every comparison in the loop runs without a reference image.
        /// </summary>
        private bool isFirstInJob = true;
        private AqSetting aqsetting;
        /// <summary>
        /// quadIndex and beamType start at these defaults. SetParameters replaces them, and Execute
        /// replaces them again from the energy settings' OtherSettings when that is present.
        /// </summary>
        private int quadIndex = 1;
        private BeamType beamType = BeamType.Electron;
        /// <summary>
        /// Prefix from CurrentLoggingPadding, prepended to this job's log messages. It is empty
        /// until Execute runs.
        /// </summary>
        private string PAD = "";

        #endregion
        #region Constructor and settings
        public DebrisCheckingJob()
        {
            Name = "DebrisCheckingJob";
            DisplayName = "Debris Analysis";
        }

        public void SetAlgorithmSettings(global::Plugin.SEM.Interfaces.IDebrisAnalysisSettings aSettings)
        {
            algSet = aSettings;
        }

        /// <summary>
        /// Copies the beam, quad and plane data out of aPars, so CuttingSettings must not be null.
        /// Example: StartingCutPlane 10 with IndexOfLastCuttedPlane 10 makes isFirstInJob true; 11
        /// makes it false.
        /// </summary>
        public void SetParameters(DebrisCheckingParameters aPars)
        {
            pars = aPars;
            beamType = pars.BeamType;
            quadIndex = pars.QuadIndex;
            IndexOfPhysicalPlane = pars.CuttingSettings.IndexOfLastCuttedPlane;
            isFirstInJob = pars.CuttingSettings.IndexOfLastCuttedPlane == pars.CuttingSettings.StartingCutPlane;

        }
        #endregion
        #region Main function
        /// <summary>
        /// Common execution function.
        /// </summary>
        protected override void Execute()
        {
            Log.Trace(this, "Execute: DebrisAnalysis");
            PAD = CurrentLoggingPadding();
            // An empty list ends the job with an OK result and no image grab.
            List<Tileset> tslist = SelectTilesetsForDebrisAnalysis();
            if (tslist.Count <= 0)
            {
                STEP("No tileset for debris analysis!");
                SetResult(JobResult.OK(null));
                return;

            }
            //  until multitiles are implemented we will use only first tileset

            Tileset = tslist.First();
            // The first tile's position is used only for the stage move. The grab itself uses the
            // tileset's scan settings and the rotation of its center position.
            Tile = Tileset.Tiles.First();

            aqsetting = Tileset.ScanSetForSingleTile.MakeCopy();   // do not change the original parameters
            aqsetting.FillMissingParametersSmartly();

            // get defined HV setting and prepare fake HVSetting
            int energyIndex = Tileset.EnergySettings.ReferenceEnergyIndex;
            // The reference energy's settings drive HV and optics. If they carry OtherSettings,
            // its beam type and reference quad override the values from SetParameters.
            var epars = new Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.EnergyAcquisitionJobParameters(Tileset.Guid);
            epars.FromTileset(Tileset, energyIndex);
            if (epars.OtherSettings != null)
            {
                beamType = epars.OtherSettings.BeamType;
                quadIndex = epars.OtherSettings.ReferenceQuad.Index;
            }
            PrepareMicroscope_OpticsAndEnergy_ReferenceEnergy(epars, beamType, quadIndex);

            SetActivityDescription("Moving to {0} with correction {1} applied {2}.", Tile.Position, Tile.ParentTileset.LongTermCorrection, Tileset.TilesetParameters.UseLongTermDriftCorrection);
            AcquisitionManager.MoveViewToXY_WithOrWithoutCorrection(Tile.Position, Tile.ParentTileset.LongTermCorrection, Tileset.TilesetParameters.UseLongTermDriftCorrection, beamType);

            // Knife removal runs at most maxNumOfTries times. With 2, attempts 1 and 2 may start a
            // knife job and attempt 3 reaches the give-up branch, so up to three images are
            // grabbed.
            int maxNumOfTries = algSet.NumberOfTriesToGetRidOfDebris;

            STEP("Maximal number of tries to get rid of debris: {0}", algSet.NumberOfTriesToGetRidOfDebris);

            // The evaluator is created once for the whole loop with the current plane index, and
            // it receives the attempt number on each comparison.
            DebrisEvaluator iDebrisEvaluator = new DebrisEvaluator(DataStorageSettings, MicroscopeManager.Slicer,
                algSet, Tileset, IndexOfPhysicalPlane);

            // try to get clear image ... or repeat until max.number of tries
            for (int iGrabTry = 1; ; iGrabTry++)
            {
                LogCuttingInfo();
                PauseResumeAbortPoint();

                // grab an image and save it for analysis
                STEP("  -> ATTEMPT NUMBER {0}:  Grabing image for debris analysis... ", iGrabTry);
                AdornedImage adornedImageFromSBFIJob = MicroscopeManager.Imaging.GrabImageAdvanced(beamType, aqsetting, energyIndex, quadIndex, Tileset.CenterPosition.ScanRotation_Deg);

                PauseResumeAbortPoint();
                // The grab is written to the per-plane file and then read back through
                // GetImageForDebrisAnalysis, so both methods must build the same path. Each new
                // attempt on the same plane overwrites that file.
                string imagePath = GetImageForDebrisAnalysisPath(Tileset);
                DirUtils.CreateDirectoryForPathIfNeeded(imagePath);
                global::Common.SimpleImageProcessing.ImageIO.Save(adornedImageFromSBFIJob, imagePath);
                PauseResumeAbortPoint();
                global::Common.SimpleImageProcessing.Img imActual = GetImageForDebrisAnalysis(Tileset);
                // This is null when no last-clear image exists yet or it fails to load.
                global::Common.SimpleImageProcessing.Img imReference = GetReferenceImageWithoutDebris(Tileset);

                PauseResumeAbortPoint();
                // Dropping the reference makes CompareImages treat this grab as a first image. A
                // size mismatch, such as 1024x768 against 2048x1536, does the same, because the
                // scanned area changed.
                if (isFirstInJob)
                {
                    Log.Trace(this, PAD + "  New SBFI job, no reference available.");
                    imReference = null;
                }
                else
                {

                    if (imActual != null && imReference != null)
                    {
                        if (imActual.width != imReference.width || imActual.height != imReference.height)
                        {
                            Log.Warning(this, PAD + "  Looks like surface area changed ... so let's pretend we are having very first image.");
                            imReference = null;
                        }
                    }
                }
                DebrisImageEvaluation debrisParameters = iDebrisEvaluator.CompareImages(imActual, imReference, iGrabTry);

                PauseResumeAbortPoint();
                // do reference or is debris found?
                if (debrisParameters == null)
                {
                    // With a reference present, a null evaluation leaves the old reference in
                    // place. Without one, this grab becomes the reference and its plane is
                    // recorded.
                    if (imReference != null)
                        break;
                    STEP("  Image is supposed to have no debris and is saved as a referenced image.");
                    CopyActualImageAsReferenceImageWithoutDebris(Tileset, imActual, iGrabTry);
                    WriteInfoAboutLastClearPlane(Tileset);
                    break;
                }

                PauseResumeAbortPoint();
                // descide what to do with image

                if (!debrisParameters.IsProbablyDebris)
                {
                    // A clear image replaces the reference and records its plane, so later planes
                    // are compared against the newest clean surface.
                    if (iGrabTry > 1)
                        STEP("  Looks that debris was successfully removed.");
                    CopyActualImageAsReferenceImageWithoutDebris(Tileset, imActual, iGrabTry);
                    WriteInfoAboutLastClearPlane(Tileset);
                    break;
                }

                PauseResumeAbortPoint();
                // All tries used, exit
                if (iGrabTry > maxNumOfTries)
                {
                    if (!debrisParameters.IsProbablyDebris)
                        break;
                    Log.Warning(this, PAD + "  Looks that debris is present still, but we took all tries to remove it.");
                    // This branch is reached only after maxNumOfTries knife jobs. The old
                    // reference stays in use for LastClearImageUsableForNextNCuts planes. With
                    // last clear plane 100 and 5, plane 104 keeps it (104 < 105), while plane 105
                    // makes this debris image the new reference. If the stored plane can't be read
                    // it stays -1, so with 5 only planes up to 3 keep the reference.
                    int currentPlane = GetCurrentPlane(Tileset);
                    int lastClearPlane = GetNumberOfLastClearPlane(Tileset);
                    int usable = algSet.LastClearImageUsableForNextNCuts;
                    if (currentPlane < lastClearPlane + usable)
                    {
                        break;
                    }
                    Log.Warning(this, PAD + string.Format("  Current image plane {0} is too far from plane considered as 'last clear plane' {1}.", currentPlane, lastClearPlane));
                    Log.Warning(this, PAD + "  Sample texture may not be comparable. Algorithm will be reset.");
                    CopyActualImageAsReferenceImageWithoutDebris(Tileset, imActual, iGrabTry);
                    WriteInfoAboutLastClearPlane(Tileset);
                    break;
                }
                PauseResumeAbortPoint();
                // Debris found, active knife shifting
                if (debrisParameters.IsProbablyDebris)
                {
                    // Each debris image is saved under a name built from the plane and the attempt
                    // number, so every attempt leaves its own file.
                    CopyActualDebrisImage(Tileset, imActual, iGrabTry);
                    if (algSet.NumberOfKnifeMovesToRemoveDebris <= 0)
                    {
                        Log.Warning(this, PAD + "Number of knife moves is set to zero. We will not try to remove debris!");
                        break;
                    }
                    // The sub-job runs the knife and feed moves, and the loop then grabs again on
                    // the same plane.
                    DebrisTryRemoveByKnifeJob jobTryToRemove = Prepare_DebrisTryRemoveByKnifeJob(iGrabTry);
                    ExecuteSubjob(jobTryToRemove);
                }
                // and make new attempt to grab an image
            }
            SetResult(JobResult.OK(null));

        }


        #endregion


        /// <summary>
        /// Keeps the input order, so with several flagged tilesets Execute picks the earliest one
        /// in pars.Tilesets.
        /// </summary>
        List<Tileset> SelectTilesetsForDebrisAnalysis()
        {
            List<Tileset> res = new List<Tileset>();
            foreach (var iTileset in pars.Tilesets)
            {
                if (iTileset.TilesetParameters.UseForDebrisAnalysis)
                    res.Add(iTileset);
            }
            return res;
        }

        void PauseResumeAbortPoint()
        {
            AbortionPoint();
        }

        /// <summary>
        /// Applies the tileset's basic settings, then sets HV and optics for the reference energy.
        /// The beam is switched on only if it is off, so a running beam is not toggled.
        /// </summary>
        protected void PrepareMicroscope_OpticsAndEnergy_ReferenceEnergy(Jobs.EnergyAcquisitionJobParameters epars,
          BeamType beamType, int quadIndex)
        {
            SetActivityDescription("Setting microscope...");

            if (Tileset.OtherSettings != null)
            {
                MicroscopeManager.Imaging.SetBasicSettingsOfTilesetToMicroscope(epars.OtherSettings, quadIndex);
            }

            SwitchEnergy(epars.ReferenceOpticalSettings, epars.ReferenceEnergyLevel.HV.Value, beamType, quadIndex);

            if (!MicroscopeManager.IsBeamOn(beamType))
            {
                SetActivityDescription("Turning beam on...");

                MicroscopeManager.TurnBeam(beamType, true);
            }

        }

        private void SwitchEnergy(global::Plugin.SEM.Interfaces.DataStructures.AbsoluteOpticalSettings opticalSettings, double hv, BeamType beamType, int quadIndex)
        {
            // HV is always set. The optical settings are applied only when given; otherwise the
            // current optics stay as they are.
            MicroscopeManager.SetBeamHighVoltage(beamType, hv);
            if (opticalSettings != null)
            {
                AcquisitionManager.SetSemEnergyLevelOpticalSettings(opticalSettings, beamType, quadIndex);
            }
        }

        /// <summary>
        /// Logs how far the feed sits from the last cutting position. Positions are in metres
        /// (printed as mm) and thickness arrives in nm. A last position of 0.001000 m with an
        /// actual 0.00099997 m prints a 30 nm difference.
        /// </summary>
        void LogCuttingInfo()
        {
            // comparison of coordinates reconstruction
            double expPosFeed = pars.CuttingSettings.FeedLastCuttingPosition;
            double thick_m = pars.CuttingSettings.CuttingThickness_nm * 1e-9;
            double actFeed, actKnife;
            MicroscopeManager.Slicer.GetPosition(out actFeed, out actKnife);
            Log.Info(this, PAD + String.Format("Actual cut info: actualfeed={0:0.000000}[mm] lastcuttingFeed={1:0.000000}[mm] slicethickness={2}[nm]   (lastcuttingFeed-actualFeed)={3:0.000}[nm]",
      actFeed * 1000, expPosFeed * 1000, thick_m * 1e9, (expPosFeed - actFeed) * 1e9));
        }
        #region get/save/load/compare images


        /// <summary>
        /// The offset selects a neighbouring plane: at plane 42, -1 gives plane 41's file. Execute
        /// only uses 0.
        /// </summary>
        string GetImageForDebrisAnalysisPath(Tileset ts, int PreviousOrCurrentOrNextCut = 0)
        {
            string imdir = GetTilesetDebrisDirectory(ts);
            int zplane = IndexOfPhysicalPlane + PreviousOrCurrentOrNextCut;
            return Path.Combine(imdir, GetDebrisImageFilename(zplane, DataStorageSettings.Debris.DefaultImageExtForDebris));
        }

        /// <summary>
        /// Loads the file directly, without LoadImage's existence check and error logging.
        /// </summary>
        global::Common.SimpleImageProcessing.Img GetImageForDebrisAnalysis(Tileset ts, int PreviousOrCurrentOrNextCut = 0)
        {
            string imdir = GetTilesetDebrisDirectory(ts);
            int zplane = IndexOfPhysicalPlane + PreviousOrCurrentOrNextCut;
            return global::Common.SimpleImageProcessing.Img.Load(Path.Combine(imdir, GetDebrisImageFilename(zplane, DataStorageSettings.Debris.DefaultImageExtForDebris)));
        }
        string GetTilesetDebrisDirectory(Tileset ts)
        {
            return DataStorageSettings.GetDebrisDirPath(ts.Guid);
        }
        string GetDebrisImageFilename(int zplane, string extension)
        {
            // The format receives the plane as argument 0 and the extension as argument 1.
            return String.Format(DataStorageSettings.Debris.TestDebrisImageNameFormat, zplane, extension);
        }
        global::Common.SimpleImageProcessing.Img GetReferenceImageWithoutDebris(Tileset ts)
        {
            string imdir = GetTilesetDebrisDirectory(ts);
            string imPath = Path.Combine(imdir, DataStorageSettings.Debris.LastClearImageFilename);
            return LoadImage(imPath);
        }

        private void CopyActualDebrisImage(Tileset ts, global::Common.SimpleImageProcessing.Img imActual, int iGrabTry)
        {
            string imdir = GetTilesetDebrisDirectory(ts);
            // The arguments are the plane, the attempt number and the extension, in that order.
            string name = String.Format(DataStorageSettings.Debris.RecognizedDebrisImageFileFormat,
                                 IndexOfPhysicalPlane, iGrabTry, DataStorageSettings.Debris.DefaultImageExtForDebris);

            string filepath = System.IO.Path.Combine(imdir, name);
            DirUtils.CreateDirectoryForPathIfNeeded(filepath);

            global::Common.SimpleImageProcessing.ImgFormatExporter.Save(imActual, filepath);
        }

        /// <summary>
        /// Overwrites the single last-clear file, so only the latest reference is kept on disk.
        /// </summary>
        private void CopyActualImageAsReferenceImageWithoutDebris(Tileset ts, global::Common.SimpleImageProcessing.Img imActual, int iGrabTry)
        {
            string imdir = GetTilesetDebrisDirectory(ts);
            string name = DataStorageSettings.Debris.LastClearImageFilename;

            string filepath = System.IO.Path.Combine(imdir, name);
            DirUtils.CreateDirectoryForPathIfNeeded(filepath);

            global::Common.SimpleImageProcessing.ImgFormatExporter.Save(imActual, filepath);
        }

        private string GetLastClearImageInfoFilePath(Tileset ts)
        {
            string imdir = GetTilesetDebrisDirectory(ts);
            return Path.Combine(imdir, DataStorageSettings.Debris.LastClearImageInfo);
        }
        /// <summary>
        /// Any read or parse failure, such as a missing file on the first run, is logged and yields
        /// an empty MetaData.
        /// </summary>
        global::Common.SimpleImageProcessing.MetaData ReadMetadataFromFile(string filepath)
        {
            try
            {
                return global::Common.SimpleImageProcessing.MetaData.CreateFromStringINI(File.ReadAllText(filepath));
            }
            catch (Exception) { Log.Warning(this, "Can't read information from file " + filepath); }
            return new global::Common.SimpleImageProcessing.MetaData();
        }
        /// <summary>
        /// Write failures are only logged, so the stored last-clear plane can lag behind the
        /// reference image.
        /// </summary>
        void WriteMetadataToFile(string filepath, global::Common.SimpleImageProcessing.MetaData met)
        {
            try
            {
                File.WriteAllText(filepath, met.SerializeToINI());
            }
            catch (Exception) { Log.Warning(this, "Can't write information to file " + filepath); }
        }

        private int GetNumberOfLastClearPlane(Tileset ts)
        {
            var filepath = GetLastClearImageInfoFilePath(ts);
            var met = ReadMetadataFromFile(filepath);
            // -1 is returned unchanged when the value can't be read from the file.
            int numLast = -1;
            met.TryGetItemInt("DebrisRecognition", "last_clear_plane", ref numLast);
            return numLast;
        }

        /// <summary>
        /// Replaces the whole file with a single DebrisRecognition/last_clear_plane entry holding
        /// the current plane.
        /// </summary>
        private void WriteInfoAboutLastClearPlane(Tileset ts)
        {
            var filepath = GetLastClearImageInfoFilePath(ts);
            int lastcutPlane = GetCurrentPlane(ts);
            var met = new global::Common.SimpleImageProcessing.MetaData();
            met.SetItem("DebrisRecognition", "last_clear_plane", lastcutPlane);
            WriteMetadataToFile(filepath, met);
        }

        /// <summary>
        /// Returns the plane set by SetParameters, whichever tileset is passed.
        /// </summary>
        int GetCurrentPlane(Tileset ts)
        {
            return IndexOfPhysicalPlane;
        }

        private Tileset Tileset { get; set; }
        private Tile Tile { get; set; }

        /// <summary>
        /// Set from CuttingSettings.IndexOfLastCuttedPlane. It names the per-plane image files and
        /// is the plane written to and compared in the last-clear bookkeeping.
        /// </summary>
        private int IndexOfPhysicalPlane { get; set; }



        /// <summary>
        /// Returns null for a missing file or a failed load, and the caller treats null as having
        /// no reference.
        /// </summary>
        global::Common.SimpleImageProcessing.Img LoadImage(string fileName)
        {
            global::Common.SimpleImageProcessing.Img ki = null;
            if (File.Exists(fileName))
            {
                try
                {
                    ki = global::Common.SimpleImageProcessing.Img.Load(fileName);
                }
                catch (Exception exc)
                {
                    Log.Error(this, "Error while loading file \"" + fileName + "\"", exc);
                }
            }
            return ki;
        }


        #endregion




        #region Knife move and crash





        /// <summary>
        /// Converts the slice thickness from nm to metres (50 nm gives 5e-8). It also passes the
        /// attempt number, which selects the per-attempt feed offsets in the sub-job, and shares
        /// the same algorithm settings.
        /// </summary>
        private DebrisTryRemoveByKnifeJob Prepare_DebrisTryRemoveByKnifeJob(
            int indexOfTryOfDebrisRemoving)
        {
            DebrisTryRemoveParameters jp = new DebrisTryRemoveParameters()
            {
                KnifeAfterCutPosition = pars.CuttingSettings.KnifeAfterCutPosition,
                KnifeBeforeCutPosition = pars.CuttingSettings.KnifeBeforeCutPosition,
                FeedLastCuttingPosition = pars.CuttingSettings.FeedLastCuttingPosition,
                SliceThicknessInJob = pars.CuttingSettings.CuttingThickness_nm * 1e-9,
                IndexOfTryOfDebrisRemoving = indexOfTryOfDebrisRemoving
            };
            DebrisTryRemoveByKnifeJob job = JobsFactory.Create<DebrisTryRemoveByKnifeJob>();
            job.SetParameters(jp);
            job.SetAlgorithmSettings(this.algSet);
            return job;
        }


        #endregion
        

        protected override void OnAbort()
        {
            // On abort, stops any acquisition running on the current beam type.
            MicroscopeManager.Imaging.StopAcquiring(beamType);
        }
        protected override void AfterExecution()
        {
            base.AfterExecution();

        }
    }
}
