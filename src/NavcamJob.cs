/*
 * Grabs one Nav-Cam image through the IR beam path and passes it on as a temporary TIFF file.
 * SetParameters must run first, because the detector and grab calls read the quad from the stored
 * parameters. Execute hands off to GrabNavCamThread, which checks the microscope state, picks a
 * resolution, moves the stage to the IR sight position, grabs the image, saves it and reports the
 * file path to SemParametersSynchronizer. A finally block restores the sight position of the beam
 * type that was active at the start, whether the grab succeeds or fails.
 */
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Maps.Plugins.Data;
using System;
using System.IO;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class NavcamJob : Job
    {
        private NavcamJobParameters pars;
        public void SetParameters(NavcamJobParameters pars)
        {
            this.pars = pars;
        }

        protected override void Execute()
        {
            GrabNavCamThread();
        }

        private void GrabNavCamThread()
        {
            AbortionPoint();

            // This check runs before any setting changes and outside the try block, so a refusal
            // leaves the stage untouched and surfaces as a plain InvalidOperationException rather
            // than a JobExecutionException.
            if (!MicroscopeManager.Imaging.ProperStateForNavCam())
            {
                throw new InvalidOperationException("External NavCam is not accessible while under vacuum.");
            }

            SetProgress(0);
            AbortionPoint();
            SetActivityDescription("Acquiring Nav-Cam ...");

            var prevBeamType = MicroscopeManager.CurrentBeamType;
            try
            {
                // Starting at 0x0 lets the loop keep the widest IR resolution offered: widths
                // 1024, 2048 and 1536 end at 2048, and of two equal widths the first one wins. An
                // empty list leaves the resolution at 0x0.
                var resolution = new ScanResolution(0, 0);
                if(MicroscopeManager.InfraredBeamAvailable == true)
                {
                    var resolutions = MicroscopeManager.Acquisition.GetAvailableResolutions(BeamType.IR, true);
                    foreach (var res in resolutions)
                    {
                        if (res.Width > resolution.Width)
                            resolution = res;
                    }
                }
                else
                {
                    resolution = new ScanResolution(2048, 1768);
                }


                var settings = new ImageGrabSettings
                {
                    ScanResolution = resolution,
                    ColorDepth = 24,
                    DwellTime = new Time(1),
                    NumberOfFrames = 5,
                };

                MicroscopeManager.Stage.EnsureSightPosition(BeamType.IR);
                MicroscopeManager.Imaging.AttachDetector(BeamType.IR, DetectorType.NavCam, pars.Quad);
                var image = MicroscopeManager.Imaging.GrabImage(BeamType.IR, settings, pars.Quad);
                // A fresh GUID name for each grab keeps repeated acquisitions from overwriting
                // each other's files, so the delete matters only if a name collides.
                var mapimagelocation = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".tif");
                if (File.Exists(mapimagelocation))
                {
                    File.Delete(mapimagelocation);
                }
                AdornedImageIO.Save(mapimagelocation, image);
                SemParametersSynchronizer.NotifyNavcamImageAcquired(mapimagelocation);
            }
            catch (Exception e)
            {
                // Every failure inside the try, including one from saving or notifying, is logged
                // and rethrown wrapped. The finally block still restores the sight position before
                // the exception propagates.
                Log.Error(this, "Exception while acquiring navcam image", e);
                string errorDescr = "Nav-Cam acquisition failed with message: " + e.Message;
                throw new JobExecutionException(e, false, errorDescr);

            }
            finally // revert changes in SEM settings 
            {
                MicroscopeManager.Stage.EnsureSightPosition(prevBeamType);
            }
            // Only reached on success, because the catch always rethrows.
            SetProgress(100);
        }
    }
}
