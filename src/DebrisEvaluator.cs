/*
 * Detects probable debris by comparing a newly grabbed image with the previous one for a tileset
 * z-plane. CompareImages calls EvaluateImages, which aligns the pair with
 * RegisterImagesAndReturnNewCorrectlyShifted, blurs it lightly, builds an SSIM map and inverts it
 * so that dissimilar areas are bright, then finds blobs in that map using two thresholds from the
 * settings. Blob statistics decide the debris and missing-cut flags. The map, a blob overlay and a
 * CSV row go to the tileset's debris directory. The tileset, z-plane and slicer are fixed at
 * construction, so one instance reports for one plane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.SimpleImageProcessing;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// Holds the settings and output location for one tileset and z-plane, and evaluates image
    /// pairs grabbed there.
    /// </summary>
    internal class DebrisEvaluator
    {
        private DataStorageSettings datastorage;
        private ISlicer slicer;
        private IDebrisAnalysisSettings algset;
        private Tileset tileset;
        private string tilesetDebrisDirectory;
        private int zplane;

        /// <summary>
        /// Heavier blur, used only on the copies fed to registration, so that noise does not
        /// dominate the shift estimate.
        /// </summary>
        private float gaussRadius_Registration = 5.0f;
        /// <summary>
        /// Lighter blur applied before the SSIM map. Because it is nonzero, the blur step in
        /// EvaluateImages runs.
        /// </summary>
        private float gaussRadius_ssimap = 2;

        public DebrisEvaluator(DataStorageSettings datastorage, ISlicer slicer, IDebrisAnalysisSettings algSet, Tileset tileset, int zplane)
        {
            this.slicer = slicer;
            this.algset = algSet;
            this.datastorage = datastorage;
            this.tileset = tileset;
            // The debris directory is resolved once here from the tileset Guid. LogSSIM and the
            // registration debug images use this cached path.
            tilesetDebrisDirectory = GetTilesetDebrisDirectory(this.tileset);
            this.zplane = zplane;
        }

        /// <summary>
        /// Returns null when either image is missing. Otherwise it returns the evaluation from
        /// EvaluateImages, which is non-null for non-null inputs, and adds a warning when debris is
        /// suspected.
        /// </summary>
        public DebrisImageEvaluation CompareImages(Img imActual, Img imPrevious, int iGrabTry)
        {
            if (imActual == null || imPrevious == null)
            {
                Log.Trace(this, "       Images for comparison are not available.");
                return null;
            }

            // make comparison
            var comparison = EvaluateImages(imActual, imPrevious, iGrabTry);

            if (comparison.IsProbablyDebris)
            {
                Log.Warning(this, "       Images are very different. Maybe there are debrises.");
            }

            return comparison;
        }

        /// <summary>
        /// Outputs start as plain clones of the inputs. They are replaced only when registration
        /// succeeds and the overlap is large enough, so a failed or oversized shift leaves the pair
        /// unaligned.
        /// </summary>
        private void RegisterImagesAndReturnNewCorrectlyShifted(Img im1, Img im2, out Img im11, out Img im22)
        {
            im11 = im1.Clone();
            im22 = im2.Clone();

            // image registration just a bit (without accurate registration, unwanted edges can be present)
            var im1Cpub = ImgFilter.Blur(im1.Clone(), gaussRadius_Registration);
            var im2Cpub = ImgFilter.Blur(im2.Clone(), gaussRadius_Registration);
            // Registration runs on blurred clones, which leaves im1 and im2 untouched for the
            // later overlay.
            var ri = RegistrationX.Register(im1Cpub, im2Cpub, 15, Strategy.Strategy_1);

            // shift and crop the common part of images
            if (ri != null && ri.Successfull)
            {
                // Adding 0.5 before the int cast rounds a positive shift to the nearest pixel,
                // e.g. 3.6 becomes 4 and 3.4 becomes 3.
                int dx = (int)(ri.ShiftInPixels.X + 0.5);
                int dy = (int)(ri.ShiftInPixels.Y + 0.5);
                Log.Trace(this, $"        shift in control images: dx,dy={dx:0.0}, {dy:0.0} px");
                var ia1 = ImageArea.ShiftAndCrop(new ImageArea(im1.width, im1.height), dx, dy);
                var ia2 = ImageArea.ShiftAndCrop(new ImageArea(im2.width, im2.height), -dx, -dy);

                float minLimit = 0.5f;
                // The common region must keep at least half of each dimension. For example, a
                // shift that leaves 400 of 1000 px of width is rejected, and the unshifted clones
                // are kept.
                if (ia1.Width < minLimit * im1.width || ia1.Height < minLimit * im1.height ||
                    ia2.Width < minLimit * im2.width || ia2.Height < minLimit * im2.height)
                {
                    Log.Warning(this, $"Compared images will not be cropped, because common area is too small ({ia1.Width}x{ia1.Height}), which would lead to inaccuracy of similarity calculation");
                    return;
                }

                var imc1 = ImgGeometry.SubImage(im1.Clone(), ia1);
                var imc2 = ImgGeometry.SubImage(im2.Clone(), ia2);

                // The second output becomes a copy of im1 with im2 drawn over it at the found
                // offset. The first output stays a plain clone of im1.
                im22 = im1.Clone();
                ImgDrawing.DrawImage(im22, new Pt(dx, dy), im2);
                // These debug images use fixed names, not numbered by plane or try like the map
                // and blob images.
                ImgFormatExporter.Save(imc1, Path.Combine(tilesetDebrisDirectory, "common_cut1.jpg"));
                ImgFormatExporter.Save(imc2, Path.Combine(tilesetDebrisDirectory, "common_cut2.jpg"));
                ImgFormatExporter.Save(im1, Path.Combine(tilesetDebrisDirectory, "compare1.jpg"));
                ImgFormatExporter.Save(im22, Path.Combine(tilesetDebrisDirectory, "compare2.jpg"));
            }

        }

        private DebrisImageEvaluation EvaluateImages(Img im1, Img im2, int iGrabTry)
        {
            // control
            if (im1 == null || im2 == null) return null;

            // registration
            Log.Trace(this, "      Registering images..");
            RegisterImagesAndReturnNewCorrectlyShifted(im1, im2, out var im1Reg, out var im2Reg);

            // optional blur before SSIM
            if (gaussRadius_ssimap > 0)
            {
                ImgFilter.Blur(im1Reg, gaussRadius_ssimap);
                ImgFilter.Blur(im2Reg, gaussRadius_ssimap);
            }

            // similarity map
            Log.Trace(this, "      Measuring differences..");
            // These are the usual SSIM stabilising constants for luminance and contrast.
            var e1 = 0.01f;
            var e2 = 0.03f;
            var ssim = ImgStatistics.SsimMapFast(im1Reg, im2Reg, out Img ssimap, e1, e2);
            // Maps each SSIM value s to 255 - clamp(255*s, 0, 255). Identical areas become 0 and
            // differing areas become bright; e.g. s = 0.8 gives 51.
            ImgMath.ScaleAndAddValue(ImgMath.ClampValues(ImgMath.ScaleAndAddValue(ssimap, 255, 0), 0, 255), -1, 255);

            // necessary resize
            ImgGeometry.Resize(ssimap, im1Reg.width);

            SaveMap(tileset, ssimap, zplane, iGrabTry);

            // thresholds
            var th1 = (float)(1 - algset.Threshold1) * 255;
            // The thresholds are converted to the inverted 0..255 scale. For example, a threshold
            // of 0.7 gives 76.5, so map values above it mark SSIM below 0.7.
            var th2 = (float)(1 - algset.Threshold2) * 255;

            // find blobs
            Log.Trace(this, "      Searching for debris..");
            var bf = new BlobFinderAlg();
            var blobs = bf.FindAllBlobs(ssimap, out Img mbool, th1, th2); // higher thresholds give better contrast blobs

            // draw blobs
            var imDrawn = DrawBlobsOnImage(im1, blobs);

            // save img
            SaveBlob(tileset, imDrawn, zplane, iGrabTry);

            // Blob sizes are used as fractions of the map area; the CSV log multiplies them by 100
            // to show percent.
            var blobs_statistics = BlobsStatistics.CreateBlobsStatistics(blobs, ssimap.width, ssimap.height);

            // result
            var ei = new DebrisImageEvaluation();
            ei.NumberOfBlobs = blobs_statistics.NumberOfBlobs;
            ei.MinBlobSize = blobs_statistics.Min_BlobSize;
            ei.MaxBlobSize = blobs_statistics.Max_BlobSize;
            ei.AverageOfBlobSize = blobs_statistics.Avg_BlobSize;
            ei.TotalBlobCoverage = blobs_statistics.Sum_BlobSize;
            ei.SSIM = ssim;
            // A very high SSIM means the new plane looks the same as the previous one, which is
            // read as a probable missing cut.
            ei.IsProbablyMissingCut = ei.SSIM > algset.ImagesAreSameThreshold;

            // Strategy 2 compares the largest single blob. Strategy 1 and any other value compare
            // the total blob coverage. SignificantDebrisSizeInProcent / 100 turns a percent into a
            // fraction, e.g. 2 gives 0.02.
            switch (algset.DebrisDecisionStrategy)
            {
                case 1:
                    ei.IsProbablyDebris = ei.TotalBlobCoverage > algset.SignificantDebrisSizeInProcent / 100;
                    break;
                case 2:
                    ei.IsProbablyDebris = ei.MaxBlobSize > algset.SignificantDebrisSizeInProcent / 100;
                    break;
                default:
                    ei.IsProbablyDebris = ei.TotalBlobCoverage > algset.SignificantDebrisSizeInProcent / 100;
                    break;
            }

            // The area of the unregistered image is used to express per-blob sizes as percentages
            // in the CSV.
            var imS = (double)im1.width * im1.height;
            LogSSIM(tileset, ei, imS, blobs);

            if (ei.IsProbablyDebris)
            {
                Log.Warning(this, $"      Image looks having DEBRIS (grabtry={iGrabTry})");
            }
            else
            {
                Log.Trace(this, $"      Image looks ok (grabtry={iGrabTry})");
            }
            return ei;
        }

        /// <summary>
        /// Tints each blob pixel red by setting the red channel to 255 and keeping the original
        /// gray in green and blue. Blob points must lie inside img, because they index img.data
        /// directly.
        /// </summary>
        private static ImgColor DrawBlobsOnImage(Img img, Dictionary<int, Blob> blobs)
        {
            var im = new ImgColor(img);
            foreach (var blob in blobs.Values)
            {
                foreach (var p in blob.Points)
                {
                    var x = p.X;
                    var y = p.Y;
                    var g = img.data[y * img.width + x];
                    // A line from a point to itself draws a single pixel.
                    im.DrawLine(x, y, x, y, 255, g, g);
                }
            }

            return im;
        }

        private string GetTilesetDebrisDirectory(Tileset ts)
        {
            return datastorage.GetDebrisDirPath(ts.Guid);
        }

        private void SaveMap(Tileset ts, Img map01, int zplane, int iGrabTry)
        {
            var path = GetTilesetDebrisDirectory(ts);
            // The file-name format is filled with the z-plane and grab try.
            var fn = string.Format(DataStorageSettings.Debris.ViewSimilarityMapImageFileFormat, zplane, iGrabTry);
            var fPath = Path.Combine(path, fn);
            ImgFormatExporter.Save(map01, fPath);
        }

        private void SaveBlob(Tileset ts, ImgColor blobImage, int zplane, int iGrabTry)
        {
            var path = GetTilesetDebrisDirectory(ts);
            var fn = string.Format(DataStorageSettings.Debris.ViewBlobsImageFileFormat, zplane, iGrabTry);
            var fPath = Path.Combine(path, fn);
            blobImage.Save(fPath);
        }

        /// <summary>
        /// Appends one CSV row per evaluation. The header is written only when the file did not
        /// exist before opening. Write errors are logged and swallowed, so evaluation still returns
        /// its result.
        /// </summary>
        private void LogSSIM(Tileset ts, DebrisImageEvaluation info, double imagesize, Dictionary<int, Blob> blobs)
        {
            Log.Trace(this, $"       Calculating Comparison: similarity={info.SSIM:0.000}  isdebris={info.IsProbablyDebris} ");

            slicer.GetPosition(out var x, out var y);

            string path = Path.Combine(tilesetDebrisDirectory, DataStorageSettings.Debris.DebrisCsvFilename);
            bool newFile = !File.Exists(path);

            try
            {
                using (var sw = File.AppendText(path))
                {
                    if (newFile)
                    {
                        sw.WriteLine("plane, plane-1, similarity, feed[mm], debris-status, numBlobs, totalBlobCoverage(%), max_blob_size(%),        blob size(s) (%) of image");
                    }

                    var p = zplane;
                    var s = info.IsProbablyDebris ? "DEBRIS" : "ok";
                    // The slicer X position is scaled by 1000 for the feed[mm] column, and
                    // coverage and maximum size are converted to percent.
                    sw.Write("{0}, {1}, {2:0.000}, {3:0.000000}, {4}, {5:0}, {6:0.0}, {7:0.0},    ", p, p - 1, info.SSIM, x * 1e3, s,
                        info.NumberOfBlobs, 100 * info.TotalBlobCoverage, 100 * info.MaxBlobSize);

                    foreach (var blob in blobs.Values)
                    {
                        // Example: a blob of 5000 points in a 1000x1000 image gives 0.50 percent.
                        var blnSize = 100 * (blob.Points.Count / imagesize);
                        sw.Write("{0:0.00}, ", blnSize);
                    }

                    sw.WriteLine();
                }
            }
            catch (Exception e)
            {
                Log.Error(this, "Some problem appending file '" + path + "'!", e);
            }
        }

    }

    /// <summary>
    /// Holds the result of one image comparison. Blob sizes are fractions of the map area, and the
    /// flags come from the thresholds in IDebrisAnalysisSettings.
    /// </summary>
    internal class DebrisImageEvaluation
    {
        public double SSIM { get; set; }
        public bool IsProbablyMissingCut { get; set; }
        public bool IsProbablyDebris { get; set; }
        public int NumberOfBlobs { get; set; }
        public double MinBlobSize { get; set; }
        public double MaxBlobSize { get; set; }
        public double AverageOfBlobSize { get; set; }
        public double TotalBlobCoverage { get; set; }
    }
}
