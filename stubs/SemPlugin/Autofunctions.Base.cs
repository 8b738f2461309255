// Stand-in for the maker's autofunction library: what every autofunction shares (grabbing, measuring, aborting, diagnostics)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Interfaces.Settings;
using Common.SimpleImageProcessing;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Common.Metadata;
using Rendario.Imaging;

namespace Plugin.SEM.Autofunctions
{
    /// <summary>What the factory hands to an autofunction: the microscope, the place and the run's parameters.</summary>
    internal class AutofunctionContext
    {
        public ISemMicroscopeManager Microscope { get; set; }
        public IAcquisitionManager AcquisitionManager { get; set; }
        public DataStorage DataStorage { get; set; }
        public ISemSettingsService SettingsService { get; set; }
        public ReferenceImageStore ReferenceImages { get; set; }
        public string ClassName { get; set; }
        public IAutofunctionDefinition Definition { get; set; }
        public int EnergyIndex { get; set; }
        public int ReferenceEnergyIndex { get; set; }
        public string TilesetName { get; set; }
        public Guid TileLayerGuid { get; set; }
        public Pair<int> Resolution { get; set; }
        public AcquisitionPosition Position { get; set; }
        public BeamShiftXYCorrection ImageShift { get; set; }
        public string DiagnosticsDirectory { get; set; }
    }

    internal class AutofunctionAbortedException : Exception
    {
        public AutofunctionAbortedException() : base("aborted")
        {
        }
    }

    /// <summary>Grabs on the reference quad, measures, sets the microscope; Start catches abort and errors.</summary>
    internal abstract class AutofunctionBase : IAutofunction
    {
        private volatile bool aborted;
        private int imagesGrabbed;

        protected AutofunctionBase(AutofunctionContext context, AutofunctionSettingsBase settings)
        {
            Context = context;
            Tuning = settings;
        }

        public ISettings Settings => Context.Definition?.Settings;

        protected AutofunctionContext Context { get; }
        protected AutofunctionSettingsBase Tuning { get; }
        protected ISemMicroscopeManager Microscope => Context.Microscope;
        protected BeamType Beam { get; private set; }
        protected int Quad { get; private set; }

        /// <summary>One line saying what the run measured and set; shown in the records.</summary>
        protected string Summary { get; set; } = "";

        public AutofunctionResult Start(int referenceQuad, IList<int> selectedQuads, BeamType beamType, bool runsOnTileset)
        {
            Beam = beamType;
            Quad = referenceQuad;
            imagesGrabbed = 0;
            var started = DateTime.Now;
            AutofunctionResult result;
            try
            {
                CheckAbort();
                result = Run();
            }
            catch (AutofunctionAbortedException)
            {
                Summary = Summary.Length == 0 ? "aborted" : "aborted; " + Summary;
                TryRestore();
                result = AutofunctionResult.fail;
            }
            catch (Exception e)
            {
                Log.Error(this, $"{Context.ClassName} failed", e);
                Summary = Summary.Length == 0 ? $"error: {e.Message}" : $"error: {e.Message}; " + Summary;
                TryRestore();
                result = AutofunctionResult.fail;
            }

            AutofunctionRecords.Add(new AutofunctionRecord(Context.Definition?.Name ?? Context.ClassName, Context.ClassName,
                Context.TilesetName, Context.EnergyIndex, result, Summary, imagesGrabbed, DateTime.Now - started));
            Log.Trace(this, $"{Context.ClassName} (energy {Context.EnergyIndex}): {result}, {Summary}");
            return result;
        }

        public void Abort()
        {
            aborted = true;
        }

        protected abstract AutofunctionResult Run();

        /// <summary>Puts back what the run changed (called on abort or error).</summary>
        protected virtual void Restore()
        {
        }

        protected void CheckAbort()
        {
            if (aborted)
            {
                throw new AutofunctionAbortedException();
            }
        }

        /// <summary>Grabs one image on the reference quad at the run's resolution (capped at maxWidth) and current field of view.</summary>
        protected AdornedImage Grab(string label, int? width = null, double? dwellTime = null, int? frames = null)
        {
            CheckAbort();
            var settings = CreateGrabSettings(width ?? Tuning.MaxImageWidth, dwellTime ?? Tuning.DwellTime, frames ?? Tuning.NumberOfFrames);
            var image = Microscope.Imaging.GrabImage(Beam, settings, Context.EnergyIndex, Quad, Context.Position?.ScanRotation_Deg);
            if (image?.Image == null)
            {
                throw new InvalidOperationException($"the microscope returned no image on quad {Quad}");
            }
            imagesGrabbed++;
            LogImage(image, label);
            CheckAbort();
            return image;
        }

        /// <summary>Pixel size (m) of an image grabbed now with the given width.</summary>
        protected double PixelSize(int width)
        {
            return Microscope.GetHfw(Beam) / Math.Max(1, width);
        }

        protected AqSetting CreateGrabSettings(int maxWidth, double dwellTime, int frames)
        {
            int width = Context.Resolution?.X ?? 0;
            int height = Context.Resolution?.Y ?? 0;
            if (width <= 0 || height <= 0)
            {
                width = maxWidth;
                height = maxWidth;
            }
            if (maxWidth > 0 && width > maxWidth)
            {
                height = Math.Max(1, (int)Math.Round((double)height * maxWidth / width));
                width = maxWidth;
            }

            var hfv = Microscope.GetHfw(Beam);
            var energies = Math.Max(Context.EnergyIndex, Context.ReferenceEnergyIndex) + 1;
            var setting = new AqSetting
            {
                HFV = hfv,
                VFV = hfv * height / width,
                Resolution = Pair.Create(width, height),
                DwellTime = dwellTime,
                NumberOfFrames = Enumerable.Repeat(Math.Max(1, frames), Math.Max(1, energies)).ToArray(),
                UseNumberOfFrames = true,
                ReferenceNumberOfFrames = Math.Max(1, frames)
            };
            setting.FillMissingParametersSmartly();
            return setting;
        }

        protected AbsoluteOpticalSettings ReadOptics()
        {
            return Context.AcquisitionManager.ReadOpticalSettingsFromMicroscope(
                Context.ImageShift ?? new BeamShiftXYCorrection(0, 0), Quad, Beam);
        }

        /// <summary>Sets the optics the autofunction tunes; the beam shift (image shift and drift corrections) stays as it is.</summary>
        protected void WriteOptics(AbsoluteOpticalSettings settings)
        {
            var optics = (AbsoluteOpticalSettings)settings.Clone();
            optics.ImageShift = null;
            Context.AcquisitionManager.SetSemEnergyLevelOpticalSettings(optics, Beam, Quad);
        }

        private void TryRestore()
        {
            try
            {
                Restore();
            }
            catch (Exception e)
            {
                Log.Warning(this, $"{Context.ClassName}: could not restore the microscope", e);
            }
        }

        // The library's log carries each grabbed image; whoever listens saves it (the autofunctions job, when the settings ask).
        private void LogImage(AdornedImage image, string label)
        {
            Logger.Log(Severity.Info, string.Format(CultureInfo.InvariantCulture, "{0:000}_{1}", imagesGrabbed, label), image);
        }

        protected static string Invariant(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

    /// <summary>Measures on grabbed images.</summary>
    internal static class ImageMeasures
    {
        /// <summary>Gradient energy (mean squared difference of neighbours) after a light blur against noise.</summary>
        public static double Sharpness(AdornedImage image)
        {
            var img = ImgFilter.Blur(ImgAdornedTypeConvertor.CreateFrom(image), 1);
            int w = img.width, h = img.height;
            var d = img.data;
            double sum = 0;
            long count = 0;
            for (var y = 0; y < h - 1; y++)
            {
                var row = y * w;
                for (var x = 0; x < w - 1; x++)
                {
                    double gx = d[row + x + 1] - d[row + x];
                    double gy = d[row + w + x] - d[row + x];
                    sum += gx * gx + gy * gy;
                    count++;
                }
            }
            return count == 0 ? 0 : sum / count;
        }

        public static void MeanAndSpread(AdornedImage image, out double mean, out double spread)
        {
            var d = ImgAdornedTypeConvertor.CreateFrom(image).data;
            double sum = 0, sum2 = 0;
            foreach (var v in d)
            {
                sum += v;
                sum2 += (double)v * v;
            }
            var n = Math.Max(1, d.Length);
            mean = sum / n;
            spread = Math.Sqrt(Math.Max(0, sum2 / n - mean * mean));
        }

        public static double Mean(AdornedImage image)
        {
            MeanAndSpread(image, out var mean, out _);
            return mean;
        }
    }

    /// <summary>
    /// Reference images for position alignment, per tile layer, place and energy: kept in memory (with the field of view they
    /// were grabbed with) and handed to the data storage; loaded back from the data storage when not in memory.
    /// </summary>
    internal class ReferenceImageStore
    {
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private readonly object locker = new object();

        public class Entry
        {
            public AdornedImage Image { get; set; }
            public double? Hfw { get; set; }
        }

        public Entry Get(DataStorage storage, Guid tileLayerGuid, string tilesetName, AcquisitionPosition position, int energyIndex)
        {
            lock (locker)
            {
                if (entries.TryGetValue(Key(tileLayerGuid, tilesetName, position, energyIndex), out var entry))
                {
                    return entry;
                }
            }
            var loaded = storage?.LoadAligningImage(Prefix(position), tilesetName, energyIndex);
            if (loaded == null)
            {
                return null;
            }
            var metadata = loaded.Metadata;
            return new Entry { Image = loaded, Hfw = metadata != null && metadata.HasPixelSize ? metadata.PixelSizeX * loaded.Image.Size.Width : (double?)null };
        }

        public void Put(DataStorage storage, Guid tileLayerGuid, string tilesetName, AcquisitionPosition position, int energyIndex,
            AdornedImage image, double hfw)
        {
            lock (locker)
            {
                entries[Key(tileLayerGuid, tilesetName, position, energyIndex)] = new Entry { Image = image, Hfw = hfw };
            }
            storage?.StoreAligningImage(image, Prefix(position), tilesetName, energyIndex);
        }

        private static string Key(Guid tileLayerGuid, string tilesetName, AcquisitionPosition position, int energyIndex)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}", tileLayerGuid, tilesetName, Prefix(position), energyIndex);
        }

        // The place in the file name, to the micrometre, so that tiles of one tile set keep their own references.
        private static string Prefix(AcquisitionPosition position)
        {
            return position == null
                ? "PositionAlignment"
                : string.Format(CultureInfo.InvariantCulture, "PositionAlignment_x{0:0}um_y{1:0}um", position.X * 1e6, position.Y * 1e6);
        }
    }
}
