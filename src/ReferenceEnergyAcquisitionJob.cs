/*
 * Acquires the tiles of one energy for a tileset as a job and runs its focus and multi-quad grab
 * steps as subjobs. After the base setup, Execute estimates times to split the progress range. It
 * prepares the microscope and, when long-term drift correction is on, grabs an overview of the
 * tileset and registers it against stored overviews from earlier cuts. Then, for each tile, it
 * moves and focuses, runs alignments, optionally registers a reference image against stored ones,
 * and grabs the final image. The external post-acquisition actions always get the outcome in a
 * finally block. Runtime statistics are logged only on success.
 */
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Maps.LoggingService;
using Maps.Plugins.DataTypes;
using Plugin.SEM.Interfaces.Enums;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class ReferenceEnergyAcquisitionJob : EnergyAcquisitionJob, ITerminatableJob
    {
        private IJobEstimationStatisticsService JobEstimationStatisticsService => JobTools.JobEstimationStatisticsService;

        /// <summary>
        /// Set at the start of Execute; PassedRunTime and the logged runtime are measured from it.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Taken from the first tile in Execute, and read by IsFirstTileInitialTileSpiralOut and
        /// the overview steps.
        /// </summary>
        private Tileset tileset;

        public ReferenceEnergyAcquisitionJob()
        {
            Name = "ReferenceEnergyAcquisitionJob";
            DisplayName = "SE Acquisition";
        }

        public TimeSpan PassedRunTime => DateTime.Now - startTime;

        public double EstimatedTimeForSingleTile { get; private set; }

        public Pair<int> CurrentTileCoord { get; private set; }

        public List<Point> Tiles { get; private set; }

        public bool IsInitialRun { get; private set; }

        protected override void Execute()
        {
            startTime = DateTime.Now;
            base.Execute();

            // An empty tile list finishes at 100% with an OK result. It returns before the try
            // block, so no external pre- or post-acquisition actions run and no statistics are
            // logged.
            if (pars.Tiles.Count == 0)
            {
                SetProgress(100);
                SetResult(JobResult.OK());
                return;
            }

            // Replaced by OK on normal completion and by Aborted or Error in the catch blocks, and
            // then passed to the post-acquisition actions.
            var result = SemAcquisitionResult.Canceled;
            try
            {
                SemParametersSynchronizer.RefreshChannels(pars.TileLayerGuid);

                PerformExternalTileSetPreAcquisitionActions(pars.TileLayerGuid);
                // pars.Tiles is non-empty here because of the early return above.
                tileset = pars.Tiles.First().ParentTileset;

                var overviewSettings = CreateOverviewSettings(tileset, beamType);

                var energySwitchTime = TimeEstimator.EnergySwitchTime;
                var singleStabilizeTime = TimeEstimator.EstimateSingleStabilizationTime(pars.TileLayerGuid);
                // Guards the division below, so a count of 0 is treated as 1 energy. The
                // single-cut tileset estimate is then spread over the energies.
                var numberOfEnergies = pars.TotalNumberOfEnergies > 0 ? pars.TotalNumberOfEnergies : 1;
                var singleTilesetAcquisitionTime = TimeEstimator.EstimateSingleCutTilesetAcquisitionTime(pars.TileLayerGuid, false) / numberOfEnergies;
                var liveAligningTime = TimeEstimator.EstimateLocalAligningTime(pars.TileLayerGuid);
                double longTermTime = 0;

                // Example: with energy switch 10, stabilization 2, 5 tiles, tileset time 50 and
                // aligning 5, estimatedTime is 10+50+5 = 65 and estimatedTotal is 75.
                double estimatedTime = singleStabilizeTime * pars.Tiles.Count + singleTilesetAcquisitionTime + liveAligningTime;
                double estimatedTotal = estimatedTime + energySwitchTime;
                // When an image stored AcquireEveryNthCut cuts back can be loaded, one more
                // stabilization per tile is added to both totals.
                if (CanLoadStoredImageForCut(-1 * pars.AcquireEveryNthCut))
                {
                    estimatedTime += singleStabilizeTime * pars.Tiles.Count;
                    estimatedTotal += singleStabilizeTime * pars.Tiles.Count;
                }
                // The overview runs only when there is more than one tile, so its time is counted
                // under the same condition as the call at 138.
                if (pars.UseLongTermDriftCorrection && pars.Tiles.Count > 1)
                {
                    longTermTime += singleStabilizeTime;
                    estimatedTotal += singleStabilizeTime;
                }

                // Continuing the example: the switch portion is 10/75·100 ≈ 13.33, the share per
                // tile is (65−10)/75·100/5 ≈ 14.67, stabilization is 2/75·14.67 ≈ 0.39, aligning
                // is 5/75·14.67/5 ≈ 0.20, and the final grab gets 14.67−0.20−0.39−0 ≈ 14.08.
                double progressPortionForEnergySwitch = (energySwitchTime / estimatedTotal * 100);
                double timeProgressPerTile = (estimatedTime - energySwitchTime) / estimatedTotal * 100 / pars.Tiles.Count;
                double longTermProgress = longTermTime / estimatedTotal * 100;
                double stabilizationProgress = singleStabilizeTime / estimatedTotal * timeProgressPerTile;
                double aligningProgress = liveAligningTime / estimatedTotal * timeProgressPerTile / pars.Tiles.Count;
                double finalGrabProgress = timeProgressPerTile - aligningProgress - stabilizationProgress - longTermProgress;

                double progress = 0.0;
                PrepareMicroscope();

                progress += progressPortionForEnergySwitch;
                SetProgress(progress);

                if (pars.UseLongTermDriftCorrection && pars.Tiles.Count > 1)
                {
                    AcquireTilesetOverview(tileset, overviewSettings);
                    progress += longTermProgress;
                }

                SetProgress(progress);
                SetQuadDetectors();

                // Set to true after the first processed tile, so ExecuteOneTimeAlignments runs
                // once per Execute.
                bool firstTile = false;
                // This copy is edited inside the loop instead of pars.Tiles, which is being
                // enumerated. Tiles still in it when early termination triggers are dequeued.
                var pendingTile = pars.Tiles.ToList();
                // These public values are set before TerminationConditionsMet receives this job.
                // CurrentTileCoord and EstimatedTimeForSingleTile are then refreshed for each tile
                // before that check.
                IsInitialRun = IsFirstTileInitialTileSpiralOut();
                Tiles = pars.Tiles.Select(T => new Point(T.Index.X, T.Index.Y)).ToList();
                foreach (Tile tile in pars.Tiles)
                {
                    CurrentTileCoord = new Pair<int>(tile.Index);
                    EstimatedTimeForSingleTile = TimeEstimator.EstimateSingleTileAcquisitionTime(pars.TileLayerGuid);

                    // The current tile is still in pendingTile at this point, so it is dequeued
                    // together with every tile after it. The job then continues to an OK result.
                    if (pars.EarlyTerminationSettings.TerminationConditionsMet(this))
                    {
                        Log.Trace(this, "Stopping job due to early termination settings.");

                        DequeueRemainingTiles(pendingTile);

                        break;
                    }

                    // The tile's queued flag is read from the tile layer's metadata. A tile that
                    // is no longer queued ends the loop, and the remaining tiles keep their flags.
                    var tileMetadata = SemProjectHelper.FindTilelayer(pars.TileLayerGuid).Tiles[tile.Index.X, tile.Index.Y];
                    if (!tileMetadata.Queued)
                    {
                        break;
                    }
                    SetActivityDescription("Processing tile Y={0}, X={1}.", tile.Index.Y, tile.Index.X);

                    AbortionPoint(); // stop here if necessary

                    MoveToTileWithOrWithoutCorrection(tile.Position, tile.ParentTileset);

                    // Focus runs for every tile, after the move and before the alignments, with
                    // the tile's own tileset guid.
                    focusJob.SetParameters(new FocusJobParameters(tile.ParentTileset.Guid)
                    {
                        FocusSettings = pars.FocusJobSettings,
                        BeamType = beamType
                    });

                    ExecuteSubjob(focusJob);

                    if (!firstTile)
                    {
                        // Both alignment calls receive the same progress and aligning share; only
                        // the per-tile step below advances progress by aligningProgress.
                        ExecuteOneTimeAlignments(tile, progress, aligningProgress);
                        firstTile = true;
                    }

                    ExecuteTileAlignments(tile, progress, aligningProgress);
                    progress += aligningProgress;
                    SetProgress(progress);

                    // The tile info combines the energy level, the energy index and the physical
                    // plane. Stored reference and testing images are saved and looked up by it.
                    TileInfo tileInfo = tile.ToTileInfo(energyLevel, pars.EnergyIndex, indexOfPhysicalPlane);

                    if (pars.UseLongTermDriftCorrection)
                    {
                        AbortionPoint();
                        SetActivityDescription("Grabbing reference image...");

                        var settings = tileSettingsCoarse;
                        // The using declaration keeps the image alive to the end of this block, so
                        // it is still available when it is stored as the new reference at 253.
                        using var referenceImage = MicroscopeManager.Imaging.GrabImage(beamType, settings, pars.EnergyIndex, referenceQuadIndex);

                        if (SemJobHelper.SemSettingsService.Settings.Stabilization.SaveTestingImages)
                        {
                            DataStorage.StoreTestingTileImage(referenceImage, tileInfo);
                        }

                        // Tries stored references from backShift·AcquireEveryNthCut cuts back. For
                        // example, with N = 2 and 3 tries, it looks at cuts −2, −4 and −6. The
                        // first successful registration applies its correction and stops the loop.
                        // A missing image sets RegistrationSuccessful to true, and a failed
                        // registration sets it to false; both then try further back.
                        for (int backShift = 1; backShift <= stabilizationSettings.ImagesToTryRegisterBackwards; backShift++)
                        {
                            if (backShift > 1)
                            {
                                Log.Warning(this, $"Trying to stabilize {backShift} images back.");
                            }

                            // take stored image from past
                            if (CanLoadStoredImageForCut(-backShift * pars.AcquireEveryNthCut))
                            {
                                AbortionPoint();

                                using var storedImage = DataStorage.TryLoadReferenceTileImage(tileInfo, -backShift * pars.AcquireEveryNthCut);
                                if (storedImage == null)
                                {
                                    Log.Warning(this, $"Image {backShift} is not available.");
                                    pars.RegistrationSuccessful = true;
                                    continue;
                                }

                                Log.Trace(this, $"Registering Testing image with Reference image {indexOfPhysicalPlane + (-backShift * pars.AcquireEveryNthCut)} (between cuts).");
                                var correctionX = RegisterImages(storedImage, referenceImage);

                                if (!correctionX.Successfull)
                                {
                                    pars.RegistrationSuccessful = correctionX.Successfull;
                                    continue;
                                }

                                var correctionFullResoToUse = GetCorrectionToUse(tile.ParentTileset);
                                var newCorrection = GetCorrection(correctionX, tile);

                                // The correction is applied through AcquisitionManager at the tile
                                // position and then also passed to ApplyCalculatedCorrection as
                                // the tile's last correction.
                                AcquisitionManager.ApplyCorrection_BeamShiftOnlyIfPossible(tile.Position, correctionFullResoToUse, newCorrection, beamType);
                                ApplyCalculatedCorrection(correctionX, tile, lastCorrection: true);

                                pars.RegistrationSuccessful = true;
                                break;
                            }
                        }

                        progress += stabilizationProgress;
                        SetProgress(progress);

                        AbortionPoint();
                        // The fresh reference is stored whether or not registration succeeded, so
                        // later cuts have an image of this one to register against.
                        DataStorage.StoreReferenceTileImage(referenceImage, tileInfo);
                    }

                    AbortionPoint();

                    SetActivityDescription("Grabbing final image...");

                    var jobPars = CreateMultiQuadJobParameters(tileInfo);
                    multiQuadGrabJob.SetParameters(jobPars);
                    // The subjob reports its progress inside the range from progress to progress +
                    // finalGrabProgress; this job then sets the same end value.
                    multiQuadGrabJob.SetProgressPortion(progress, progress + finalGrabProgress);
                    ExecuteSubjob(multiQuadGrabJob);

                    progress += finalGrabProgress;
                    SetProgress(progress);
                    AbortionPoint();
                    // A tile is removed only after its final grab, so an early termination on a
                    // later tile never dequeues finished tiles.
                    pendingTile.Remove(tile);
                }

                // The progress reaches exactly 100 here, whatever sum the per-tile shares
                // produced.
                SetProgress(100);

                AbortionPoint();
                result = SemAcquisitionResult.OK;
            }
            catch (AbortException)
            {
                result = SemAcquisitionResult.Aborted;
                // Both catch blocks only record the outcome and rethrow. The finally block then
                // runs the post-acquisition actions, while the statistics and SetResult below run
                // only on success.
                throw;
            }
            catch
            {
                result = SemAcquisitionResult.Error;
                throw;
            }
            finally
            {
                PerformExternalTileSetPostAcquisitionActions(pars.TileLayerGuid, result);
            }
            SaveTimeStatistics(DateTime.Now - startTime);

            SetResult(JobResult.OK());
        }

        /// <summary>
        /// Compares the first tile of the tileset's own tile list with the first position of a
        /// spiral-outward order for its Nx×Ny grid.
        /// </summary>
        private bool IsFirstTileInitialTileSpiralOut()
        {
            var tileAOrder = new TileOrdering.TileOrderCalculator().OrderTiles(tileset.TilesetParameters.Nx, tileset.TilesetParameters.Ny, AcquisitionOrder.SpiralOutward);

            return tileset.Tiles.First().Index.X == tileAOrder.First().X && tileset.Tiles.First().Index.Y == tileAOrder.First().Y;
        }

        /// <summary>
        /// Builds a JSON object of the job parameters for the statistics service. Nullable settings
        /// become an empty object or array when null, and each tile is reduced to its scan
        /// settings, position and last correction. Any exception is logged rather than thrown, so a
        /// logging failure does not fail the finished job.
        /// </summary>
        private void SaveTimeStatistics(TimeSpan runtime)
        {
            try
            {
                var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings { CheckAdditionalContent = true };
                var parameters = Newtonsoft.Json.Linq.JObject.FromObject((pars, serializerSettings));

                parameters[nameof(pars.AcquireEveryNthCut)] = pars.AcquireEveryNthCut;
                parameters[nameof(pars.IsLast)] = pars.IsLast;
                parameters[nameof(pars.EnergyIndex)] = pars.EnergyIndex;
                parameters[nameof(pars.ReferenceEnergyIndex)] = pars.ReferenceEnergyIndex;
                parameters[nameof(pars.TilesetName)] = pars.TilesetName;
                parameters[nameof(pars.TotalNumberOfEnergies)] = pars.TotalNumberOfEnergies;
                parameters[nameof(pars.UseInitialCorrection)] = pars.UseInitialCorrection;
                parameters[nameof(pars.UseLongTermDriftCorrection)] = pars.UseLongTermDriftCorrection;
                parameters[nameof(pars.PluginGuid)] = pars.PluginGuid;
                parameters[nameof(pars.DisplayName)] = pars.DisplayName;
                parameters[nameof(pars.Autofunctions)] = pars.Autofunctions != null ? Newtonsoft.Json.Linq.JArray.FromObject(pars.Autofunctions) : new Newtonsoft.Json.Linq.JArray();
                parameters[nameof(pars.AcquisitionSettings)] = pars.AcquisitionSettings != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.AcquisitionSettings) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.CenterPosition)] = pars.CenterPosition != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.CenterPosition) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.EarlyTerminationSettings)] = pars.EarlyTerminationSettings != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.EarlyTerminationSettings) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.EnergyLevel)] = pars.EnergyLevel != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.EnergyLevel) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.FocusJobSettings)] = pars.FocusJobSettings != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.FocusJobSettings) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.LastOverviewCorrection)] = pars.LastOverviewCorrection != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.LastOverviewCorrection) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.LongTermCorrection)] = pars.LongTermCorrection != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.LongTermCorrection) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.OpticalSettings)] = pars.OpticalSettings != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.OpticalSettings) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.OtherSettings)] = Newtonsoft.Json.Linq.JObject.FromObject(pars.OtherSettings);
                parameters[nameof(pars.ReferenceEnergyLevel)] = pars.ReferenceEnergyLevel != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.ReferenceEnergyLevel) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.ReferenceOpticalSettings)] = pars.ReferenceOpticalSettings != null ? Newtonsoft.Json.Linq.JObject.FromObject(pars.ReferenceOpticalSettings) : new Newtonsoft.Json.Linq.JObject();
                parameters[nameof(pars.SelectedTileLists)] = Newtonsoft.Json.Linq.JArray.FromObject(pars.SelectedTileLists);
                parameters[nameof(pars.Tiles)] = Newtonsoft.Json.Linq.JArray.FromObject(
                    pars.Tiles.Select(tile => new { tile.AQSettings, tile.Position, LastCorrection = tile.LastCorrection })
                );

                JobEstimationStatisticsService.LogJobRuntime("ReferenceEnergyjob", parameters, runtime);
            }
            catch (Exception e)
            {
                Log.Error(this, "Failed to log ReferenceEnergyjob statistics", e);
            }
        }

        /// <summary>
        /// Clears the queued flag in the tile layer's metadata for each given tile, found by its
        /// X,Y index.
        /// </summary>
        private void DequeueRemainingTiles(List<Tile> remainingTiles)
        {
            var tilelayer = SemProjectHelper.FindTilelayer(pars.TileLayerGuid);
            foreach (Tile tile in remainingTiles)
            {
                tilelayer.Tiles[tile.Index.X, tile.Index.Y].Queued = false;
            }
        }

        protected override void OnAbort()
        {
            base.OnAbort();
            // The focus subjob is stopped as well, since it may be the one running when the abort
            // arrives.
            focusJob?.Stop(StopType.Abort);
        }

        /// <summary>
        /// Quads without a detector keep the detector they already have; the others get theirs set
        /// on the beam type from OtherSettings.
        /// </summary>
        private void SetQuadDetectors()
        {
            foreach (var quad in pars.OtherSettings.Quads)
            {
                SetActivityDescription("Setting detector settings...");
                if (quad.Detector != null)
                {
                    MicroscopeManager.Imaging.SetDetector(pars.OtherSettings.BeamType, quad.Index, quad.Detector);
                }
            }
        }

        /// <summary>
        /// Keeps the tileset's aspect ratio while limiting the width to the largest HFW the beam
        /// allows. Example: a tileset of 300×150 with a maximum of 200 gives ratio 0.5 and an
        /// overview of 200×100. Only the pixel count along one axis is set, to the stabilization
        /// resolution width, and the other is left 0 for CreateAndFillMissing.
        /// </summary>
        private AqSetting CreateOverviewSettings(Tileset tileset, Rendario.Common.Metadata.BeamType beamType)
        {
            var browseRange = MicroscopeManager.GetHfwLimits(beamType);
            var tilesetAspectRatio = tileset.TilesetParameters.TotalVFV / tileset.TilesetParameters.TotalHFV;
            var overviewTotalHFV = Math.Min(tileset.TilesetParameters.TotalHFV, browseRange.Max);
            var overviewTotalVFV = overviewTotalHFV * tilesetAspectRatio;

            int pixelCountX = 0;
            int pixelCountY = 0;

            if (tilesetAspectRatio < 1)
            {
                pixelCountX = stabilizationSettings.Resolution.Width;
            }
            else
            {
                pixelCountY = stabilizationSettings.Resolution.Width;
            }

            var overviewSettings = AqSetting.CreateAndFillMissing(overviewTotalHFV, overviewTotalVFV, pixelCountX, pixelCountY, tileset.EnergySettings.NumberOfEnergies);
            overviewSettings.DwellTime = stabilizationSettings.DwellTime;
            overviewSettings.UseNumberOfFrames = true;
            overviewSettings.ReferenceNumberOfFrames = stabilizationSettings.NumberOfFrames;

            return overviewSettings;
        }

        /// <summary>
        /// Grabs an overview at the tileset's centre position and registers it against stored
        /// overviews from earlier cuts, using the same back-shift search as the tile references. On
        /// success it corrects at the centre position and stores the overview as the new reference.
        /// </summary>
        private void AcquireTilesetOverview(Tileset tileset, AqSetting overviewSettings)
        {
            MoveToTileWithOrWithoutCorrection(pars.CenterPosition, tileset);

            AbortionPoint(); // stop here if necessary

            if (pars.UseLongTermDriftCorrection)
            {
                SetActivityDescription("Stabilizing...");

                PlaneInfo planeInfo = tileset.ToPlaneInfo(energyLevel, pars.EnergyIndex, indexOfPhysicalPlane);
                using var overviewImage = MicroscopeManager.Imaging.GrabImageAdvanced(beamType, overviewSettings, pars.EnergyIndex, referenceQuadIndex);

                if (SemJobHelper.SemSettingsService.Settings.Stabilization.SaveTestingImages)
                {
                    DataStorage.StoreTestingOverviewImage(overviewImage, planeInfo);
                }

                for (int backShift = 1; backShift <= stabilizationSettings.ImagesToTryRegisterBackwards; backShift++)
                {
                    if (backShift > 1)
                    {
                        Log.Warning(this, $"Trying to stabilize {backShift} images back.");
                    }

                    // take stored image from past
                    if (CanLoadStoredImageForCut(-backShift * pars.AcquireEveryNthCut))
                    {
                        AbortionPoint();

                        // load overview from disk
                        using var storedImage = DataStorage.TryLoadReferenceOverviewImage(planeInfo, -backShift * pars.AcquireEveryNthCut);

                        if (storedImage == null)
                        {
                            // When no stored image is found even at the last try, the current
                            // overview is stored so that later cuts have a reference.
                            if (backShift == stabilizationSettings.ImagesToTryRegisterBackwards)
                            {
                                Log.Warning(this, "Storing new reference overview image.");

                                DataStorage.StoreReferenceOverviewImage(overviewImage, planeInfo);
                            }

                            Log.Warning(this, $"Image {backShift} is not available.");

                            if (backShift == 0)
                            {
                                pars.RegistrationSuccessful = true;
                            }

                            continue;
                        }
                        Log.Trace(this, $"Registering overview image {indexOfPhysicalPlane + (-backShift * pars.AcquireEveryNthCut)}.");
                        var correctionX = RegisterImages(storedImage, overviewImage);

                        if (!correctionX.Successfull)
                        {
                            pars.RegistrationSuccessful = correctionX.Successfull;
                            continue;
                        }

                        var correctionFullResoToUse = GetCorrectionToUse(tileset);
                        var newCorrection = GetCorrection(correctionX);

                        AcquisitionManager.ApplyCorrection_BeamShiftOnlyIfPossible(pars.CenterPosition, correctionFullResoToUse, newCorrection, beamType);
                        ApplyCalculatedCorrection(correctionX);

                        DataStorage.StoreReferenceOverviewImage(overviewImage, planeInfo);

                        pars.RegistrationSuccessful = true;
                        break;
                    }
                }

                // Handle the first overview
                if (pars.UseLongTermDriftCorrection && IsFirstSlice)
                {
                    DataStorage.StoreReferenceOverviewImage(overviewImage, planeInfo);
                    pars.RegistrationSuccessful = true;
                }
            }

        }

    }
}
