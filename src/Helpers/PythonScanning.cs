/*
 * Lets an external script, configured through appSettings, either produce scan images in place of
 * the instrument (Replace) or run after each saved image (Follow). The settings are read by the
 * static constructor, can be reread through ReadConfiguration, and are shared by all callers.
 * GrabImage fills placeholders from the grab settings into the argument line and runs the
 * executable synchronously. It then loads the TIFF written to a fixed temporary path and rescales
 * it, falling back to a configured error image on each failure. For Follow, BeforeImageGrabbed
 * must precede AfterImageSaved, which fills in the saved file name and runs the script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using System.Drawing;

using Rendario.Applications.SAL.Imaging;
using Maps.LoggingService;
using Rendario.Imaging;
using Common.SimpleImageProcessing;
using Rendario.Imaging.IO;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Helpers
{
    public static class PythonScanning
    {
        public enum ScanSequence { Unknown, Replace, Follow }

        public static bool Enabled { get; private set; }
        public static ScanSequence Sequence { get; private set; }
        /// <summary>
        /// Must be set before any placeholder replacement runs, because {dirProject} is read from
        /// its current project.
        /// </summary>
        public static global::Plugin.SEM.Interfaces.ISemProjectHelper SemProjectHelper  { private get; set; }

        private static string pythonExecutable;
        private static string pathErrorImage;
        private static string pythonArguments;
        
        static PythonScanning()
        {
            ReadConfiguration();
        }

        public static void ReadConfiguration()
        {
            try
            {
                // Refreshing the section makes a repeated call pick up edits made to the
                // configuration file since it was first loaded.
                ConfigurationManager.RefreshSection("appSettings");
                // Only the exact lowercase string enables the feature; any other value, or a
                // missing key, disables it.
                Enabled = ConfigurationManager.AppSettings["PythonScanningEnabled"] == "true";
                Sequence = String2Sequence(ConfigurationManager.AppSettings["PythonScanningSequence"]);
                pythonExecutable = ConfigurationManager.AppSettings["PythonScanningPathExecutable"];
                pythonArguments = ConfigurationManager.AppSettings["PythonScanningArguments"];
                pathErrorImage = ConfigurationManager.AppSettings["PythonScanningPathErrorImage"];
            }
            catch
            {
                // Failures are only logged; values assigned before the exception keep their new
                // content and the rest keep their old content.
                Log.Error(typeof(PythonScanning), "Error reading configuration");
            }
        }

        public static AdornedImage GrabImage(ImageGrabSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // Each of these checks returns the error image instead of throwing. GrabImage itself
            // does not look at Enabled or Sequence.
            if (!File.Exists(pythonExecutable))
            {
                Log.Error(typeof(PythonScanning), "Executable not found" + pythonExecutable);
                return RescaleImage(ErrorImage, settings);
            }
            if (string.IsNullOrWhiteSpace(pythonArguments))
            {
                Log.Error(typeof(PythonScanning), "Missing arguments to python interpreter");
                return RescaleImage(ErrorImage, settings);
            }

            Log.Info(typeof(PythonScanning), string.Format("Grabbing image in sequence: {0}", Sequence));
            // Every call uses the same output path. Deleting a leftover file first keeps output
            // from an earlier run from being read as this run's result when the script writes
            // nothing.
            string pathDataRepoOutputFile = Path.Combine(Path.GetTempPath(), "outputfile.tif");
            if (File.Exists(pathDataRepoOutputFile))
            {
                Log.Info(typeof(PythonScanning), "Previous output file exists, deleting");
                File.Delete(pathDataRepoOutputFile);
            }

            // Example: "scan.py {resX} {resY} {outputFile}" with a 1024x768 resolution becomes
            // "scan.py 1024 768" followed by the temporary path, which is quoted when it contains
            // a space.
            var arguments = ReplacePlaceholders(pythonArguments, settings);
            arguments = arguments.Replace("{outputFile}", Enquote(pathDataRepoOutputFile));

            if (!ExecuteSync(pythonExecutable, arguments))
            {
                Log.Error(typeof(PythonScanning), "Error when executing python.exe, using dummy image");
                return RescaleImage(ErrorImage, settings);
            }

            // A zero exit code is not enough on its own; the output file must also exist.
            if (!File.Exists(pathDataRepoOutputFile))
            {
                Log.Error(typeof(PythonScanning), "Output file not found, using dummy image");
                return RescaleImage(ErrorImage, settings);
            }
            var image = LoadImageSafe(pathDataRepoOutputFile);
            if (image != null)
            {
                Log.Info(typeof(PythonScanning), "Output image loaded successfully");
            }
            else
            {
                Log.Error(typeof(PythonScanning), "Error when reading output image '" + pathDataRepoOutputFile + "' using dummy image");  
                image = ErrorImage;
            }

            // The result can be null, either when the error image could not be loaded or when
            // rescaling throws.
            image = RescaleImage(image, settings);

            return image;
        }

        static bool awaitingSave;
        static string nextCallArguments;
        /// <summary>
        /// Stores the arguments with every placeholder except {fileName} replaced, because the file
        /// name is known only after the image has been saved.
        /// </summary>
        public static void BeforeImageGrabbed(ImageGrabSettings settings)
        {
            if (Enabled && Sequence == ScanSequence.Follow)
            {
                awaitingSave = true;
                nextCallArguments = ReplacePlaceholders(pythonArguments, settings);
            }
        }

        public static void AfterImageSaved(string pathImageFile)
        {
            // The awaitingSave flag pairs one save with one preceding grab. A save with no pending
            // grab, or a second save, runs nothing.
            if (Enabled && Sequence == ScanSequence.Follow && awaitingSave)
            {
                awaitingSave = false;
                // A failed run is only logged; the caller receives no result.
                nextCallArguments = nextCallArguments.Replace("{fileName}", Enquote(pathImageFile));
                if (!ExecuteSync(pythonExecutable, nextCallArguments))
                {
                    Log.Error(typeof(PythonScanning), "Error when executing python.exe");
                }
            }
        }

        private static AdornedImage RescaleImage(AdornedImage imageToRescale, ImageGrabSettings settings)
        {
            // Scales only when the width or height differs from the requested scan resolution. A
            // null image passes through as null.
            if (imageToRescale != null
                && (imageToRescale.Image.Size.Width != settings.ScanResolution.Width
                || imageToRescale.Image.Size.Height != settings.ScanResolution.Height))
            {
                Log.Info(typeof(PythonScanning),
                    string.Format("Rescaling image from {0}x{1} to ", imageToRescale.Image.Size.Width, imageToRescale.Image.Size.Height)
                    + string.Format("{0}x{1}", settings.ScanResolution.Width, settings.ScanResolution.Height));
                try
                {
                    imageToRescale = ImageUtils.Scale(imageToRescale, settings.ScanResolution.Width, settings.ScanResolution.Height);
                }
                catch (Exception e)
                {
                    Log.Error(typeof(PythonScanning), "Exception when rescaling image", e);
                    imageToRescale = null;
                }
            }
            return imageToRescale;
        }

        static AdornedImage errorImage;
        private static AdornedImage ErrorImage
        {
            get {
                // Cached after the first successful load. A failed load leaves it null, so the
                // next access tries again; a null path always yields null.
                if (errorImage == null
                    && pathErrorImage != null)
                {
                    errorImage = LoadImageSafe(pathErrorImage);
                }
                return errorImage;
            }
        }

        private static ScanSequence String2Sequence(string text)
        {
            // Matching ignores case. Null or unrecognised text maps to Unknown, which neither
            // Follow hook reacts to.
            switch (text?.ToLower())
            {
                case "replace": return ScanSequence.Replace;
                case "follow": return ScanSequence.Follow;
                default: return ScanSequence.Unknown;
            }
        }

        private static string ReplacePlaceholders(string text, ImageGrabSettings settings)
        {
            // Dwell uses the quantity's numeric value and resolution uses pixel counts. Only the
            // project directory is passed through Enquote, because it is a path that may contain
            // spaces.
            return text.Replace("{dwell}", ((Quantity)settings.DwellTime).Value.ToString())
                .Replace("{resX}", settings.ScanResolution.Width.ToString())
                .Replace("{resY}", settings.ScanResolution.Height.ToString())
                .Replace("{dirProject}", Enquote(SemProjectHelper.CurrentProject.FileSystemLocation));
        }

        /// <summary>
        /// Executes synchronously
        /// </summary>
        /// <param name="exePath">Full path to exe, must exist in disk</param>
        /// <param name="arguments">Arguments</param>
        private static bool ExecuteSync(string exePath, string arguments)
        {
            Log.Info(typeof(PythonScanning), "Executing " + pythonExecutable + " " + arguments);
            Process process = null;
            try
            {
                // With UseShellExecute false the executable is started directly. WaitForExit
                // blocks the calling thread until the script ends and has no timeout.
                var processStartInfo = new ProcessStartInfo(exePath, arguments);
                processStartInfo.UseShellExecute = false;
                process = new Process();
                process.StartInfo = processStartInfo;
                process.Start();
                process.WaitForExit();
                Log.Info(typeof(PythonScanning),
                    string.Format("Script finished with exit code {0}", process.ExitCode));
                // Only exit code 0 counts as success. Any exception from starting or waiting is
                // logged and yields false, and the process object is disposed in either case.
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Log.Error(typeof(PythonScanning), "Error while executing python.exe", ex);
            }
            finally
            {
                process?.Dispose();
            }
            return false;
        }

        private static string Enquote(string pathFile)
        {
            // Wraps only paths that contain a space, for example C:\My Data\a.tif becomes "C:\My
            // Data\a.tif".
            if (pathFile.Contains(" "))
            {
                return "\"" + pathFile + "\"";
            }
            return pathFile;
        }

        private static AdornedImage LoadImageSafe(string pathFile)
        {
            AdornedImage result = null;
            try
            {
                result = AdornedImageIO.Load(pathFile);
            } catch (Exception ex)
            {
                Log.Error(typeof(PythonScanning), "Image load exception", ex);
            }

            // Both a load exception and an image without pixel data end as null, so callers check
            // a single condition.
            if (result == null || result.Image == null)
            {
                Log.Error(typeof(PythonScanning), "Error while reading image file " + pathFile + ". Is it an 8-bit tif?");
                return null;
            }
            // Missing metadata is replaced with an empty MetadataQuantified, so every returned
            // image carries a metadata object.
            if (result.Metadata == null)
            {
                result.Metadata = new Rendario.Common.Metadata.MetadataQuantified();
            }
            return result;
        }
    }
}
