/*
 * Acquires one analytics tile and hands its images to the tile layer. Execute writes the beam high
 * voltage and microscope model into the dataset parameters and switches the electron beam to frame
 * scanning. It then acquires the tile through the dataset using the tile X/Y indices, the Z plane
 * and the core images, and restores the earlier scan mode in a finally block. Each result's extra
 * files are copied into a per-tile folder under the layer's Analytics folder. Core images are
 * converted to 16-bit unsigned and sent first, then the result images, with consecutive additional
 * image indices. SetParameters must be called before Execute or OnAbort, because both read the
 * stored parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;

using Maps.Logging;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.AnalyticsDatasetParameters;

using OpenCvSharp;

using Plugin.SEM.Infrastructure;

using Fdi.Utils;

using Log = Plugin.SEM.Infrastructure.Logs;
using PluginInterfaces = Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.Acquisition
{
    /// <summary>
    /// Represents a tile acquisition job that operates on an analytics dataset.
    /// </summary>
    public class FdiAcquisitionJob : Job
    {
        /// <summary>
        /// Set only through SetParameters and read without a null check by Execute, OnAbort and the
        /// event handler.
        /// </summary>
        private FdiAcquisitionJobParameters parameters;


        /// <summary>
        /// Ctor
        /// </summary>
        public FdiAcquisitionJob()
        {
            this.Name = "FdiAcquisitionJob";
        }


        /// <summary>
        /// Sets the job parameters.
        /// </summary>
        /// <param name="parameters"></param>
        public void SetParameters(FdiAcquisitionJobParameters parameters)
        {
            this.parameters = parameters;
        }

        protected override void Execute()
        {
            // Without a dataset, the job logs a warning and ends before touching the microscope.
            if (this.parameters.AnalyticsDataset == null)
            {
                Log.Jobs.Warning("no analytics data set found for tile set within job parameters. Stopping job.");
                return;
            }

            // Lets a pending abort stop the job before any microscope settings are written or
            // changed.
            this.AbortionPoint();

            IAnalyticsDatasetParameters datasetParameters = this.parameters.AnalyticsDataset.DatasetParameters;
            if (datasetParameters != null )
            {
                // Only parameters the dataset reports as available are filled. The voltage is read
                // for whichever beam type is current.
                if (datasetParameters.BseHighVoltage.IsAvailable)
                    datasetParameters.BseHighVoltage.Value = MicroscopeManager.GetBeamHighVoltage(MicroscopeManager.CurrentBeamType);

                if (datasetParameters.SystemType.IsAvailable)
                    datasetParameters.SystemType.Value = ((PluginInterfaces.IMicroscopeManager)this.MicroscopeManager).MicroscopeModel;
            }

            // Holds the scan mode read before the switch, so the finally block can put it back.
            ScanMode ebsdScanMode = 0;

            try
            {
                ebsdScanMode = MicroscopeManager.Acquisition.GetScanningMode(Rendario.Common.Metadata.BeamType.ElectronBeam);

                //when XFIB/SEM driver is running dot acquisition mode, frame acquisition mode can't be set and framescanning data can't be aquired.
                MicroscopeManager.Acquisition.SetScanningMode(Rendario.Common.Metadata.BeamType.ElectronBeam, ScanMode.FrameScanning);

                this.AcquireAnalyticsDataSet(this.parameters.AnalyticsDataset, this.parameters.TileZ);
            }
            finally
            {
                // Runs whether acquisition succeeds, throws or is aborted, so the beam is not left
                // in frame scanning.
                MicroscopeManager.Acquisition.SetScanningMode(Rendario.Common.Metadata.BeamType.ElectronBeam, ebsdScanMode);
            }
        }

        protected override void OnAbort()
        {
            // The null-conditional allows abort to be called when no dataset was supplied.
            this.parameters.AnalyticsDataset?.Stop();
        }

        #region private methods
        /// <summary>
        /// Sends acquisition parameters to acquire analytics data
        /// </summary>
        /// <param name="analyticsDataset"></param>
        /// <param name="plane"></param>
        private void AcquireAnalyticsDataSet(
            IAnalyticsDataset analyticsDataset,
            int plane)
        {
            int tileXIndex = this.parameters.TileInfo.TileIndex.X;
            int tileYIndex = this.parameters.TileInfo.TileIndex.Y;

            List<IImageResult> imagesResults;

            try
            {
                // The subscription forwards the dataset's progress text to the job while Acquire
                // runs. Removing it in finally keeps the handler from outliving this call.
                analyticsDataset.AcquisitionDescriptionChanged += this.AnalyticsDataset_AcquisitionDescriptionChanged;

                imagesResults = analyticsDataset.Acquire(new AcquisitionParameters
                {
                    X = tileXIndex,
                    Y = tileYIndex,
                    Z = plane,
                    CoreImages = this.parameters.CoreImages
                });
            }
            finally
            {
                analyticsDataset.AcquisitionDescriptionChanged -= this.AnalyticsDataset_AcquisitionDescriptionChanged;
            }

            // Lets a pending abort stop the job after acquisition and before any files are copied
            // or images are sent.
            this.AbortionPoint();

            // A null list is treated as a failed acquisition. An empty list continues, but sends
            // no images.
            if (imagesResults == null)
            {
                Log.Jobs.Error("An error occurred while trying to acquire Analytics tile image. Please retry acquisition or restart Maps.");
                return;
            }

            foreach (var imageResult in imagesResults)
            {
                this.CopyExtraFilesToProjectFolder(imageResult, this.parameters.TileLayerGuid, tileXIndex, tileYIndex, plane);
            }

            // If the tile layer cannot be prepared for the analytics channels, the job returns
            // without sending anything, although the extra files have already been copied.
            if (!SemParametersSynchronizer.PrepareTileLayerForAnalyticsChannels(this.parameters.TileLayerGuid, analyticsDataset, imagesResults))
                return;

            //if there are channel images acquisition with containers
            if (imagesResults.Any())
            {
                //send core images converted to 16 bit unsigned to maps
                var additionalInt = 0;
                // Core images take the first additional indices, starting at 0. For example, two
                // core images get 0 and 1.
                foreach (string coreImage in parameters.CoreImages.Select(i => i.ImagePath))
                {
                    string converted = ConvertTo16U1(coreImage);
                    SemParametersSynchronizer.SendImageToMapsAndSetVizualizationPlane(
                        parameters.TileLayerGuid,
                        converted,
                        this.parameters.TileInfo.TileIndex,
                        plane,
                        additionalInt,
                        this.parameters.TileInfo.CutIndex,
                        0, //so far only IPF is acquired by MEA workflows
                        this.parameters.TileInfo.EnergyInfo.EnergyIndex);
                    additionalInt++;
                }

                //send tif images to maps
                for (int i = 0; i < imagesResults.Count; i++)
                {
                    // Result images continue after the core images. With two core images, three
                    // results get indices 2, 3 and 4.
                    int additionalImageIndex = i + additionalInt;

                    SemParametersSynchronizer.SendImageToMapsAndSetVizualizationPlane(
                        this.parameters.TileLayerGuid,
                        imagesResults[i].Path,
                        this.parameters.TileInfo.TileIndex,
                        plane,
                        additionalImageIndex,
                        this.parameters.TileInfo.CutIndex,
                        0, //so far only IPF is acquired by MEA workflows
                        this.parameters.TileInfo.EnergyInfo.EnergyIndex);
                }
            }
        }

        /// <summary>
        /// Sets the job activity description
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnalyticsDataset_AcquisitionDescriptionChanged(object sender, EventArgs e)
        {
            // Reads the description from the parameters' dataset, which is the same dataset
            // subscribed in AcquireAnalyticsDataSet.
            this.SetActivityDescription(this.parameters.AnalyticsDataset.AcquisitionDescription);
        }

        /// <summary>
        /// Convert 16BITS signed to 16BITS unsigned image since the first ones can't be open by MAPS
        /// </summary>
        /// <param name="coreImage"></param>
        /// <returns></returns>
        private string ConvertTo16U1(string coreImage)
        {
            string outputImg;

            // Unchanged keeps the file's original bit depth and channel count instead of
            // converting to 8-bit BGR.
            using (Mat img = Cv2.ImRead(coreImage, OpenCvSharp.ImreadModes.Unchanged))
            {
                using (Mat convertedImg = new Mat(img.Width, img.Height, MatType.CV_16UC1))
                {
                    // ConvertTo saturates values into the unsigned range, so negative signed
                    // pixels become 0.
                    img.ConvertTo(convertedImg, MatType.CV_16UC1);

                    // The converted file is written next to the source. For example, img.tif
                    // becomes img.16UC1.tif, and the original file is kept.
                    outputImg = Path.ChangeExtension(coreImage, "16UC1" + Path.GetExtension(coreImage));
                    // The compression setting comes from TiffCompressionConfig, so it matches the
                    // other analytics TIFFs.
                    convertedImg.SaveImage(outputImg, new ImageEncodingParam(ImwriteFlags.TiffCompression, (int)TiffCompressionConfig.AnalyticTiffCompressOption));
                }
            }

            return outputImg;
        }

        private void CopyExtraFilesToProjectFolder(IImageResult imageResults, Guid tileLayerGuid, int tileX, int tileY, int tileZ)
        {
            try
            {
                // The X label takes tileY and the Y label takes tileX. For example, tileX 3, tileY
                // 5 and plane 0 give Tile_X5-Y3-Z0.
                var tileName = $"Tile_X{tileY}-Y{tileX}-Z{tileZ}";
                var tileOutputDir = Path.Combine(this.GetTileLayerDataFolder(tileLayerGuid), tileName);

                this.CheckAndCreateDir(tileOutputDir);

                foreach (IResultFile file in imageResults.ResultFiles)
                {
                    string outputFile = Path.Combine(tileOutputDir, Path.GetFileName(file.File));

                    // A file already present in the tile folder is left as it is and not
                    // overwritten.
                    if (!File.Exists(Path.Combine(tileOutputDir, outputFile)))
                        File.Copy(file.File, Path.Combine(tileOutputDir, outputFile));
                }
            }
            catch(IOException ex)
            {
                // The error is logged with its context and then rethrown, so the copy failure
                // still ends the job.
                Maps.Logging.Log.WriteException(
                    "Error trying to copy the extra files from an EDS acquisition into Maps.",
                    "InternalError",
                    "TileAcquisitionJobEngineStepsStem",
                    ex);

                throw;
            }
        }

        private string GetTileLayerDataFolder(Guid tileLayerGuid)
        {
            // The Analytics subfolder is created if missing, so callers can build tile paths
            // beneath it straight away.
            var cFolder = Path.Combine(SemJobHelper.GetTileLayerDataFolder(tileLayerGuid), "Analytics");
            this.CheckAndCreateDir(cFolder);

            return cFolder;
        }

        private void CheckAndCreateDir(string path)
        {
            // Directory.CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
        #endregion
    }
}
