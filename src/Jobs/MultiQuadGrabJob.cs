/*
 * Acquires one SEM tile as a job. It builds grab settings, sets the field width and runs external
 * pre-acquisition actions. It then either grabs a focus stack over several working distances, or
 * grabs a single plane and hands it to external tile acquisitions or to storage and Maps.
 * Post-acquisition actions run in a finally block and receive the outcome. GrabPlaneImage chooses
 * a data source by quad count and may grab again when lateral displacement is found against the
 * previous cut's thumbnail. The externalAcquisitionCancellationSource field is shared between the
 * external-action helpers and OnAbort, and SetParameters must be called before Execute.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using global::Plugin.SEM.Interfaces.Enums;
using global::Plugin.SEM.Interfaces.DataStructures;
using global::Plugin.SEM.Infrastructure;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Scanning;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Maps.LoggingService;
using Common.SimpleImageProcessing;
using Maps.Plugin.SEM.API;
using Maps.Common.Services;
using Maps.UsageTracking;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Helpers;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
    public class MultiQuadGrabJob : Job
    {
        /// <summary>
        /// Null until SetParameters is called; Execute dereferences it at once.
        /// </summary>
        private MultiQuadGrabJobParameters parameters;
        /// <summary>
        /// Token source of the external call now in progress, or null between calls; the three
        /// Perform* helpers write it and OnAbort reads it, possibly from another thread.
        /// </summary>
        private CancellationTokenSource externalAcquisitionCancellationSource;

        public MultiQuadGrabJob ()
        {
            Name = "MultiQuadGrabJob";
            DisplayName = "SE Acquisition";
        }

        public void SetParameters (MultiQuadGrabJobParameters parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Read fresh on each access, so changes to the image-analysis settings take effect on the
        /// next lateral displacement check.
        /// </summary>
        private global::Plugin.SEM.Interfaces.IImageAnalysisSettings IA => SemJobHelper.SemSettingsService.Settings.ImageAnalysis;

        protected override void Execute ()
        {
            // Maps is told the tile has started before any hardware work; the matching finished
            // notification is sent only for the last job of the tile (see IsLast below).
            NotifyMapsCoreTileAcquiringStarted(parameters.TileInfo);

            SetActivityDescription("Getting grab settings...");
            ImageGrabSettings grabSettings;
            global::Plugin.SEM.Interfaces.DataStructures.AqSetting aqSettings;
            // Both out values come from the acquisition settings, the beam and the tile's energy
            // index, which serves as the PMT index.
            MicroscopeManager.Imaging.CreateSettings(
                acqSetting: parameters.AcquisitionSettings,
                beamType: parameters.BeamType,
                pmtIndex: parameters.TileInfo.EnergyInfo.EnergyIndex,
                outAqSettings: out aqSettings,
                outGrabSettings: out grabSettings);

            MicroscopeManager.SetHfw (parameters.BeamType, new Length(aqSettings.HFV), true);

            // The using block disposes the object returned by CurrentScanRotationCalibrationOffset
            // when the block exits, including on exceptions.
            using (MicroscopeManager.CurrentScanRotationCalibrationOffset)
            {
                // Which percentage of the job is each quad worth? This is used for progress reports
                double singleQuadPercentage = 100.0 / (parameters.Quads.Count > 0 ? parameters.Quads.Count : 1);

                // Which percentage of the job have we accumulated so far?
                double overallPercentage = 0;

                SetActivityDescription("Acquiring images...");

                SetScanResolution(parameters.BeamType, grabSettings.ScanResolution);

                // This runs outside the try, so if a pre-action throws, the post-actions below are
                // not run.
                PerformExternalTilePreAcquisitionActions(parameters.TileInfo);
                // Stays UnspecifiedFailure when any exception other than AbortException escapes,
                // and the finally passes that value on.
                SemAcquisitionResult haadfAcquisitionResult = SemAcquisitionResult.UnspecifiedFailure;
                try
                {
                    FocusSettings focusSettings = parameters.FocusJobSettings;
                    // A focus stack needs both the settings object and the enabled flag; otherwise
                    // a single plane is grabbed.
                    if (focusSettings != null &&
                        parameters.IsFocusStackEnabled)
                    {
                        AcquireFocusStack(parameters.BeamType, focusSettings, grabSettings);
                    }
                    else
                    {
                        List<AdornedImage> imageList = GrabPlaneImage(parameters.BeamType, grabSettings);
                        // When external acquisitions are registered for the tile layer, they
                        // receive the SEM images and nothing is sent to Maps for this plane.
                        var externalAcquisitions = SemApi.Current.ExternalActionService.GetExternalTileAcquisitions(parameters.TileLayerGuid);
                        if (externalAcquisitions.Count > 0)
                        {
                            PerformExternalAcquisitions(externalAcquisitions, parameters.TileInfo, imageList);
                            // The images were copied to disk for the external acquisitions, so
                            // they can be released here.
                            imageList.ForEach(image => image?.Dispose());
                        }
                        else
                        {
                            // The cut index is used as the plane, and the focus plane is 0.
                            SendImageToMaps(imageList, grabSettings, parameters.TileInfo.CutIndex, 0);
                        }
                    }
                    haadfAcquisitionResult = SemAcquisitionResult.Ok;
                }
                catch (AbortException)
                {
                    // Recorded before rethrowing so that the finally block reports Aborted to the
                    // post-actions.
                    haadfAcquisitionResult = SemAcquisitionResult.Aborted;
                    throw;
                }
                finally
                {
                    PerformExternalTilePostAcquisitionActions(parameters.TileInfo, haadfAcquisitionResult);
                }

                // Only one quad's share is added here, so with 4 quads progress reads 25 before
                // the final 100.
                overallPercentage += singleQuadPercentage;
                SetProgress(overallPercentage);
            }

            if (parameters.IsLast)
                NotifyMapsCoreTileAcquiringFinished(parameters.TileInfo);

            SetProgress(100);
            SetResult(JobResult.OK());
        }

        /// <summary>
        /// Spreads NumberOfPlanes working distances evenly and symmetrically around a centre
        /// distance, grabs and sends one plane per distance, then sets the centre distance.
        /// </summary>
        private void AcquireFocusStack (BeamType beamType, FocusSettings focusSettings, ImageGrabSettings grabSettings)
        {
            // Starting centre is the current working distance; it is replaced by the midpoint of
            // the focus planes when no focus strategy or autofocus is selected.
            double workingDistanceMeters = (double)MicroscopeManager.GetWorkingDistance(parameters.BeamType);

            if (!focusSettings.FocusStackingData.IsFocusStrategyOrAutoFocusSelected)
            {
                workingDistanceMeters = ((focusSettings.FocusStackingData.TopFocusPlane + focusSettings.FocusStackingData.BottomFocusPlane) / 2).Meters;
            }
            // Integer offsets centred on zero: for 3 planes, Range(-1, 3) gives -1, 0, 1; for 4
            // planes, -(3)/2 truncates to -1, giving -1, 0, 1, 2.
            List<double> focusDistances = Enumerable.Range(-(focusSettings.FocusStackingData.NumberOfPlanes - 1) / 2, focusSettings.FocusStackingData.NumberOfPlanes).Select(x => (double)x).ToList();

            if (focusSettings.FocusStackingData.NumberOfPlanes % 2 == 0)
            {
                // Even counts are shifted by half a step to become symmetric: -1, 0, 1, 2 becomes
                // -1.5, -0.5, 0.5, 1.5.
                focusDistances = focusDistances.Select(i => i - 0.5).ToList();
            }

            // The step is TotalStackDepth / (N - 1), so the outer planes lie TotalStackDepth / 2
            // from the centre; for example, a depth of 10 µm with 3 planes gives offsets of -5, 0
            // and +5 µm.
            List<double> workingDistances = focusDistances
                .Select(i => workingDistanceMeters + i * (focusSettings.FocusStackingData.TotalStackDepth.Meters / (focusSettings.FocusStackingData.NumberOfPlanes - 1)))
                .ToList();

            int index = 0;
            Log.Trace(this, "Focus stack: Focus planes looping begins");
            foreach (var workingDistance in workingDistances)
            {
                Log.Trace(this, $"Focus stack: Acquiring image focus plane {index + 1} of {workingDistances.Count} at {new Length(workingDistance)} working distance");
                MicroscopeManager.SetWorkingDistance(parameters.BeamType, new Length(workingDistance), true);

                SetActivityDescription($"Acquiring image focus plane {index + 1} of {workingDistances.Count}");

                // External tile acquisitions cannot be combined with focus stacking; this is
                // checked before each plane is grabbed.
                if(SemApi.Current.ExternalActionService.GetExternalTileAcquisitions(parameters.TileLayerGuid).Count > 0) {
                    throw new InvalidOperationException("Cannot perform external tile acquisitions while performing a focus stack!");
                }

                List<AdornedImage> imageList = GrabPlaneImage(beamType, grabSettings);
                // The plane loop index becomes the Maps plane, and the working distance in metres
                // is passed as the focus plane.
                SendImageToMaps(imageList, grabSettings, index, workingDistance);

                index++;
            }
            Log.Trace(this, "Focus stack: Focus planes looping ends");
            // Sets the centre distance, which is the midpoint of the focus planes rather than the
            // original distance when no focus strategy was selected.
            MicroscopeManager.SetWorkingDistance(parameters.BeamType, new Length(workingDistanceMeters), true);
        }

        /// <summary>
        /// Each image in the list is one channel, numbered by its list index. It is stored to disk,
        /// reported to Maps from that file and then disposed, so the caller must not use the list
        /// afterwards.
        /// </summary>
        private void SendImageToMaps (List<AdornedImage> imageList, ImageGrabSettings grabSettings, int plane = 0, double focusPlane = 0)
        {
            for (int i = 0; i < imageList.Count; i++)
            {
                Log.Trace(this, $"Saving final image.");

                string finalImageLocation = DataStorage.StoreFinalTileImage(imageList[i], parameters.TileInfo, i);

                Rectangle subRect = Rectangle.Empty;
                // ReducedAreaRegion is fractional, so its top-left corner is scaled to pixels:
                // Left 0.25 at a width of 2048 gives x = 512. The size is taken from the grabbed
                // image.
                if (!grabSettings.ReducedAreaRegion.IsEmpty && imageList[i] != null && imageList[i].Image != null)
                {
                    subRect = new Rectangle((int)(grabSettings.ReducedAreaRegion.Left * grabSettings.ScanResolution.Width),
                        (int)(grabSettings.ReducedAreaRegion.Top * grabSettings.ScanResolution.Height),
                        imageList[i].Image.Size.Width,
                        imageList[i].Image.Size.Height);
                }


                if (PythonScanning.Enabled)
                {
                    // The Python scanning hook receives the path of the file that was just stored.
                    PythonScanning.AfterImageSaved(finalImageLocation);
                }

                SendImageToMapsCoreAndSetVisualizationPlane(parameters.TileInfo, finalImageLocation, i, parameters.TotalNumberOfEnergies, subRect, plane, focusPlane);
                imageList[i].Dispose();
            }
        }

        /// <summary>
        /// Loops until the lateral displacement check passes or gives up, disposing the previous
        /// attempt's images at the start of each try. The images returned are owned by the caller.
        /// </summary>
        private List<AdornedImage> GrabPlaneImage (BeamType beamType, ImageGrabSettings grabSettings)
        {
            List<AdornedImage> imageList = new List<AdornedImage>();

            int numOfTries = 0;
            while (true)
            {
                ++numOfTries;
                imageList.ForEach(image => image?.Dispose());
                imageList.Clear();
                // With no quads, the beam's default data source is used.
                if (parameters.Quads == null || parameters.Quads.Count == 0)
                {
                    IImageDataSource dataSource = MicroscopeManager.SalMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType);
                    imageList.Add(dataSource.GrabImage(grabSettings));
                }
                else if (parameters.Quads.Count == 1)
                {
                    // With a single quad, Python scanning in Replace mode supplies the image in
                    // place of the normal grab.
                    if (!HandlePythonScanning(imageList, grabSettings))
                    {
                        Quad quad = parameters.Quads[0];
                        IImageDataSource dataSource = MicroscopeManager.SalMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quad.Index);
                        imageList.Add(dataSource.GrabImage(grabSettings));
                    }
                }
                else
                {
                    // With several quads, all data sources are grabbed in one call, and the images
                    // are taken from the Values of the result.
                    IList<IImageDataSource> dataSource = new List<IImageDataSource>();
                    foreach (Quad quad in parameters.Quads)
                        dataSource.Add(MicroscopeManager.SalMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quad.Index));

                    imageList.AddRange(MicroscopeManager.SalMicroscope.Imaging.GrabImage(grabSettings, dataSource).Values);
                }

                // The first image is the reference for both the size test and the thumbnail;
                // images wider than 8192 px skip the displacement check.
                bool tooBigImage = imageList.First().Image.Size.Width > 8192;

                // The current thumbnail must be on disk before the check, because the check reads
                // it from its storage path.
                CreateAndStoreMiniImage(imageList.First(), parameters.TileInfo, 0);

                // Lateral displacement detection; it must be turned off for large HFW & for large images is it meaningless
                if (IA.DoLateralDisplacementAnalysis && !tooBigImage && parameters.UseLongTermDriftCorrection)
                {
                    TileInfo prevTileInfo = new TileInfo();
                    prevTileInfo.CopyFrom(parameters.TileInfo);
                    // The same tile one cut earlier, whose thumbnail serves as the reference.
                    prevTileInfo.CutIndex -= 1;              // go back in Z by 1 (= previous image)

                    LateralDisplacementSettings ldSettings = new LateralDisplacementSettings()
                    {
                        LD_threshold = IA.LD_threshold,
                        LD_spacialKernelRadius = IA.LD_spacialKernelRadius,
                        LD_spacialFilterWidth = IA.LD_spacialFilterWidth,
                        LD_rangeFilterWidth = IA.LD_rangeFilterWidth,
                        LD_simulation = IA.LD_simulation
                    };
                    // prevImagePath is the previous cut's thumbnail, and prevImageMiniPath is the
                    // current tile's thumbnail.
                    string prevImagePath = DataStorageSettings.GetFinalTileImageMiniPath(prevTileInfo, 0);
                    string prevImageMiniPath = DataStorageSettings.GetFinalTileImageMiniPath(parameters.TileInfo, 0);
                    string miniFolder = Path.GetDirectoryName(prevImageMiniPath);
                    // Tile indices are written one-based with three digits; tile X=4, Y=0 gives
                    // quality_y001_x005_c0.csv next to the thumbnails.
                    string vertPhaseCorrelationFile = Path.Combine(miniFolder,
                         $"quality_y{(parameters.TileInfo.TileIndex.Y + 1):000}_x{(parameters.TileInfo.TileIndex.X + 1):000}_c{0:0}.csv");

                    STEP("Check image for Lateral Displacements.");

                    LateralDisplacementCheckingResult LDresult = ImageQuality.CheckMiniImageForLateralDisplacement(
                        prevImageMiniPath, prevImagePath, ldSettings, vertPhaseCorrelationFile, numOfTries,
                        parameters.TileInfo.CutIndex, parameters.TileInfo.EnergyInfo.EnergyIndex);

                    // Stops when no displacement is found or the try budget is used up; with
                    // LD_NumberOfTries = 3, tries 1 and 2 may grab again and try 3 always stops.
                    if (!LDresult.IsLateralDisplacementPresent || numOfTries >= SemJobHelper.SemSettingsService.Settings.ImageAnalysis.LD_NumberOfTries)
                        break;

                    if (LDresult.IsLateralDisplacementPresent)
                    {
                        // HFV is in metres and LD_MaxHFV_um in micrometres, so a limit of 200
                        // becomes 2e-4 m.
                        if (parameters.AcquisitionSettings.HFV >= IA.LD_MaxHFV_um * 1e-6)
                        {
                            Log.Warning(this, $"   Probably, this is overview image, let's skip grabbing; identification of lateral displacement is not reliable on large images.");
                            break;
                        }
                        Log.Warning(this, $"   Let't try to acquire image again! (max. {SemJobHelper.SemSettingsService.Settings.ImageAnalysis.LD_NumberOfTries}x)");
                    }
                }
                else
                    break;
            }

            AbortionPoint();

            return imageList;
        }

        private void CreateAndStoreMiniImage(AdornedImage imageBig, TileInfo ti, int channelIndex)
        {
            // Thumbnails are made only when enabled in the processing settings and only for
            // MultiEnergy jobs.
            if (SemJobHelper.SemSettingsService.Settings.Processing.CreateThumbnails && parameters.JobType == JobType.MultiEnergy)
            {
                STEP("Make thumbnail image.");
                AdornedImage imageSmall = ImageUtils.MakeThumbNail(imageBig, SemJobHelper.SemSettingsService.Settings.Processing.ThumbnailsWidth);

                Log.Trace(this, $"Saving thumbnail.");
                // Stored under parameters.TileInfo and the given channel index.
                DataStorage.StoreFinalTileImageMini(imageSmall, parameters.TileInfo, channelIndex);

                imageSmall.Dispose();
            }
        }

        /// <summary>
        /// Works out the Maps plane for the image, then sends it with the tile, channel, cut, depth
        /// and energy details.
        /// </summary>
        private void SendImageToMapsCoreAndSetVisualizationPlane (TileInfo tileInfo, string finalImageLocation, int channelIndex, int numOfEnergies, Rectangle subRect, int defaultPlane, double focusPlane = 0)
        {
            Log.Trace(this, $"[+] send image to maps");

            int plane = 0;
            if (parameters.JobType == JobType.HAADF)
            {
                plane = defaultPlane;
            }
            else
            {
                // Planes are grouped by cut, then energy: cut 3 with 4 energies and energy index 2
                // gives plane 14.
                plane = tileInfo.CutIndex * numOfEnergies + tileInfo.EnergyInfo.EnergyIndex;
                if (plane < 0) //Energy was none, this can happen when cut within the acquire is defined and the spectrum energy is "none"
                    plane = defaultPlane;
            }
            // A missing depth is sent as 0.
            double depth = tileInfo.EnergyInfo.Depth ?? 0;
            SemParametersSynchronizer.SendImageToMapsAndSetVizualizationPlane(tileInfo.TilesetGuid, finalImageLocation,
                tileInfo.TileIndex, plane, channelIndex, tileInfo.CutIndex, depth,
                tileInfo.EnergyInfo.EnergyIndex, numOfEnergies, subRect, true, focusPlane);

            Log.Trace(this, $"[-] send image to maps");
        }

        protected void NotifyMapsCoreTileAcquiringStarted (TileInfo tileInfo)
        {
            SemParametersSynchronizer.NotifyMapsCoreTileAcquiringStarted(tileInfo.TilesetGuid, tileInfo.TileIndex);
        }

        protected void NotifyMapsCoreTileAcquiringFinished (TileInfo tileInfo)
        {
            SemParametersSynchronizer.NotifyMapsCoreTileAcquiringFinished(tileInfo.TilesetGuid, tileInfo.TileIndex);
        }

        /// <summary>
        /// Returns true only when Python scanning grabbed the image itself (Replace mode). Follow
        /// mode just runs the before-grab hook and returns false, so the normal grab goes ahead.
        /// </summary>
        private bool HandlePythonScanning (List<AdornedImage> images, ImageGrabSettings settings)
        {
            if (PythonScanning.Enabled)
            {
                if (PythonScanning.Sequence == PythonScanning.ScanSequence.Replace)
                {
                    var image = PythonScanning.GrabImage(settings);
                    images.Add(image);
                    return true;
                }
                else if (PythonScanning.Sequence == PythonScanning.ScanSequence.Follow)
                {
                    PythonScanning.BeforeImageGrabbed(settings);
                }
            }
            return false;
        }

        protected override void OnAbort()
        {
            base.OnAbort();

            // copy the reference to avoid influence from any other thread
            CancellationTokenSource canceleableTokenSource = this.externalAcquisitionCancellationSource;
            // The source may already be disposed by the helpers' using blocks when the field was
            // not cleared, hence the ObjectDisposedException catch.
            try
            {
                canceleableTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }
        }

        /// <summary>
        /// For each external acquisition, a fresh token source is published in the shared field for
        /// OnAbort. The SEM images are written to temp files and the acquisition is run on them.
        /// The event subscription is removed in the finally block.
        /// </summary>
        private void PerformExternalAcquisitions(IList<IExternalTileAcquisition> externalAcquisitions, TileInfo tileInfo, List<AdornedImage> semImages)
        {
            foreach (var externalAcquisition in externalAcquisitions)
            {
                try
                {
                    using (var acquistionCancellationTokenSource = externalAcquisitionCancellationSource = new CancellationTokenSource())
                    {
                        externalAcquisition.CurrentActivityDescriptionChanged += ExternalAction_CurrentActivityDescriptionChanged;

                        var images = new List<ISemImage>();

                        // we need to store images to disk because they cannot be passed via stream or even entirely in-memory (gRPC doesn't support such big transfers)
                        var tempImagePath = Path.Combine(Path.GetTempPath(), "semImages");
                        // CreateDirectory does nothing when the folder already exists.
                        Directory.CreateDirectory(tempImagePath);
                        int imageBccIndex = 0;
                        foreach (AdornedImage semImage in semImages)
                        {
                            string imagePath = Path.Combine(tempImagePath, $"tile_X{tileInfo.TileIndex.X}_Y{tileInfo.TileIndex.Y}_#{imageBccIndex}.tiff");
                            ImageIO.Save(semImage, imagePath);
                            images.Add(new SemImage(imagePath, imageBccIndex));
                            imageBccIndex++;
                        }


                        MapsServices.GetService<IRevulyticsService>()?.revulyticsSDK.TrackEvent("Acquisition", "SEM_EDS_Acquisition", "");

                        // The electron beam is switched to ExternalScan only for the duration of
                        // Acquire, and the earlier mode is restored in the finally block even if
                        // Acquire throws or is cancelled.
                        if (externalAcquisition.RequiresExternalScanModeToBeSet)
                        {
                            var scanningModeBeforeScan = default(ScanMode);
                            BeamType beamType = BeamType.Electron;
                            try
                            {
                                scanningModeBeforeScan = MicroscopeManager.Acquisition.GetScanningMode(beamType);
                                MicroscopeManager.Acquisition.SetScanningMode(beamType, ScanMode.ExternalScan);
                                externalAcquisition.Acquire(tileInfo.TilesetGuid, tileInfo.TileIndex.X, tileInfo.TileIndex.Y, images, externalAcquisitionCancellationSource.Token);
                            }
                            finally
                            {
                                MicroscopeManager.Acquisition.SetScanningMode(beamType, scanningModeBeforeScan);
                            }

                        }
                        else
                        {
                            externalAcquisition.Acquire(tileInfo.TilesetGuid, tileInfo.TileIndex.X, tileInfo.TileIndex.Y, images, externalAcquisitionCancellationSource.Token);
                        }
                    }
                    // Cleared only on normal exit; after an exception, the field still holds the
                    // disposed source.
                    externalAcquisitionCancellationSource = null;
                }
                finally
                {
                    // Unsubscribed in finally so that handlers do not pile up on the external
                    // object across tiles.
                    externalAcquisition.CurrentActivityDescriptionChanged -= ExternalAction_CurrentActivityDescriptionChanged;
                }
            }
        }

        /// <summary>
        /// Runs each external acquisition action's per-tile pre-acquisition step in turn, with the
        /// same token-source and event pattern as PerformExternalAcquisitions.
        /// </summary>
        private void PerformExternalTilePreAcquisitionActions(TileInfo tileInfo)
        {
            foreach (var externalAction in SemApi.Current.ExternalActionService.GetExternalAcquisitionActions(parameters.TileLayerGuid))
            {
                try
                {
                    using (var acquistionCancellationTokenSource = externalAcquisitionCancellationSource = new CancellationTokenSource())
                    {
                        externalAction.CurrentActivityDescriptionChanged += ExternalAction_CurrentActivityDescriptionChanged;
                        externalAction.PerformTilePreAcquisitionAction(tileInfo.TilesetGuid, tileInfo.TileIndex.X, tileInfo.TileIndex.Y, externalAcquisitionCancellationSource.Token);
                    }
                    externalAcquisitionCancellationSource = null;
                }
                finally
                {
                    externalAction.CurrentActivityDescriptionChanged -= ExternalAction_CurrentActivityDescriptionChanged;
                }
            }
        }

        /// <summary>
        /// Runs each external action's post-acquisition step and passes it the tile's acquisition
        /// result.
        /// </summary>
        private void PerformExternalTilePostAcquisitionActions(TileInfo tileInfo, SemAcquisitionResult bseAcquisitionResult)
        {
            foreach (var externalAction in SemApi.Current.ExternalActionService.GetExternalAcquisitionActions(parameters.TileLayerGuid))
            {
                try
                {
                    using (var acquistionCancellationTokenSource = externalAcquisitionCancellationSource = new CancellationTokenSource())
                    {
                        externalAction.CurrentActivityDescriptionChanged += ExternalAction_CurrentActivityDescriptionChanged;
                        externalAction.PerformTilePostAcquisitionAction(tileInfo.TilesetGuid, tileInfo.TileIndex.X, tileInfo.TileIndex.Y, bseAcquisitionResult, externalAcquisitionCancellationSource.Token);
                    }
                    externalAcquisitionCancellationSource = null;
                }
                finally
                {
                    externalAction.CurrentActivityDescriptionChanged -= ExternalAction_CurrentActivityDescriptionChanged;
                }
            }
        }

        private void ExternalAction_CurrentActivityDescriptionChanged(object sender, string e)
        {
            // The external text is passed as a format argument, not as the format string itself.
            SetActivityDescription("{0}", e);
        }

        /// <summary>
        /// Sets the scan resolution for the given beamType, if that beam is available
        /// </summary>
        /// <param name="beamType"></param>
        /// <param name="scanResolution"></param>
        private void SetScanResolution(BeamType beamType, ScanResolution scanResolution)
        {
            // Does nothing when the beam is not among the available beams.
            if (MicroscopeManager.SalMicroscope.Beams.AvailableBeams.Contains(beamType))
            {
                Log.Trace(this, $"Setting scan resolution to {scanResolution.Width}x{scanResolution.Height}");
                MicroscopeManager.SalMicroscope.Beams[beamType].Scanning.Resolution = scanResolution;
            }
        }


    }
}
