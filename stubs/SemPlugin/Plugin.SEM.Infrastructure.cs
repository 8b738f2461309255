// Stand-in for the host SEM plug-in: Plugin.SEM.Infrastructure
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Common.SimpleImageProcessing;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Maps.LoggingService;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Plugin.SEM.Infrastructure
{
    // Images of the acquisition on disk under the root folder, saved as TIFF (with a ".json" pixel size sidecar
    // when the pixel size is known); folders are created on demand. Where each kind goes: DataStorageSettings.
    public class DataStorage
    {
        private readonly List<string> storedFiles = new List<string>();
        private readonly List<string> loadedFiles = new List<string>();
        private readonly object locker = new object();

        public DataStorage(string rootFolder)
            : this(new DataStorageSettings(rootFolder))
        {
        }

        public DataStorage(DataStorageSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public DataStorageSettings Settings { get; }

        // Every file written, in order (for printing).
        public IReadOnlyList<string> StoredFiles
        {
            get { lock (locker) { return storedFiles.ToList(); } }
        }

        // Every stored image read back, in order (for printing).
        public IReadOnlyList<string> LoadedFiles
        {
            get { lock (locker) { return loadedFiles.ToList(); } }
        }

        public string StoreFinalTileImage(AdornedImage image, TileInfo tileInfo, int channelIndex)
        {
            return Store(image, Settings.GetFinalTileImagePath(tileInfo, channelIndex));
        }

        public string StoreFinalTileImageMini(AdornedImage image, TileInfo tileInfo, int channelIndex)
        {
            return Store(image, Settings.GetFinalTileImageMiniPath(tileInfo, channelIndex));
        }

        public string StoreTestingTileImage(AdornedImage image, TileInfo tileInfo)
        {
            return Store(image, Settings.GetTestingTileImagePath(tileInfo));
        }

        public string StoreReferenceTileImage(AdornedImage image, TileInfo tileInfo)
        {
            return Store(image, Settings.GetReferenceTileImagePath(tileInfo));
        }

        // The reference image of the tile stored for cut tileInfo.CutIndex + cutOffset; null when there is none.
        public AdornedImage TryLoadReferenceTileImage(TileInfo tileInfo, int cutOffset)
        {
            if (tileInfo == null || tileInfo.CutIndex + cutOffset < 0)
            {
                return null;
            }
            var other = new TileInfo();
            other.CopyFrom(tileInfo);
            other.CutIndex += cutOffset;
            return Load(Settings.GetReferenceTileImagePath(other));
        }

        public string StoreTestingOverviewImage(AdornedImage image, PlaneInfo planeInfo)
        {
            return Store(image, Settings.GetTestingOverviewImagePath(planeInfo));
        }

        public string StoreReferenceOverviewImage(AdornedImage image, PlaneInfo planeInfo)
        {
            return Store(image, Settings.GetReferenceOverviewImagePath(planeInfo));
        }

        // The reference overview of the tile set stored for cut planeInfo.CutIndex + cutOffset; null when there is none.
        public AdornedImage TryLoadReferenceOverviewImage(PlaneInfo planeInfo, int cutOffset)
        {
            if (planeInfo == null || planeInfo.CutIndex + cutOffset < 0)
            {
                return null;
            }
            var other = new PlaneInfo
            {
                TilesetGuid = planeInfo.TilesetGuid,
                CutIndex = planeInfo.CutIndex + cutOffset,
                EnergyInfo = planeInfo.EnergyInfo
            };
            return Load(Settings.GetReferenceOverviewImagePath(other));
        }

        public string StoreAligningImage(AdornedImage image, string prefix, string tilesetName, int energyIndex)
        {
            return Store(image, Settings.GetAligningImagePath(prefix, tilesetName, energyIndex));
        }

        public AdornedImage LoadAligningImage(string prefix, string tilesetName, int energyIndex)
        {
            return Load(Settings.GetAligningImagePath(prefix, tilesetName, energyIndex));
        }

        // Each snapshot gets a new file: Snapshots/snapshot_z<cut>_<n>.tif.
        public string StoreSnapshotImage(AdornedImage image, int cutIndex)
        {
            lock (locker)
            {
                string path;
                var number = 1;
                do
                {
                    path = Settings.GetSnapshotImagePath(cutIndex, number++);
                }
                while (File.Exists(path) || storedFiles.Contains(path));
                return Store(image, path);
            }
        }

        private string Store(AdornedImage image, string path)
        {
            if (image?.Image == null)
            {
                Log.Warning(this, $"No image to store as {path}.");
                return path;
            }
            AdornedImageIO.Save(path, image);
            lock (locker)
            {
                storedFiles.Add(path);
            }
            return path;
        }

        private AdornedImage Load(string path)
        {
            AdornedImage image;
            try
            {
                image = AdornedImageIO.Load(path);
            }
            catch (Exception e)
            {
                Log.Warning(this, $"Cannot read the stored image {path}.", e);
                return null;
            }
            if (image != null)
            {
                lock (locker)
                {
                    loadedFiles.Add(path);
                }
            }
            return image;
        }
    }

    // Where the data storage puts things, under the root folder:
    //   <tile set guid>/Final/z<cut>_e<energy>/tile_y<row>_x<column>_c<channel>.tif     final tile images
    //   <tile set guid>/Thumbnails/z<cut>_e<energy>/tile_y<row>_x<column>_c<channel>.tif thumbnails ("mini")
    //   <tile set guid>/Reference/z<cut>/tile_y<row>_x<column>.tif, overview.tif          stabilization references (one per cut, shared by all energies)
    //   <tile set guid>/Testing/z<cut>_e<energy>/tile_y<row>_x<column>.tif, overview.tif  stabilization testing images
    //   <tile set guid>/Aligning/<aligning type>/z<plane>[/e<energy>]                    aligning data (CSV, autofunction diagnostics)
    //   <tile set guid>/Debris                                                         debris analysis
    //   <tile set guid>/<version>/<sub dir>                                            aligning analysis images
    //   Aligning/<tile set name>/<prefix>_e<energy>.tif                                aligning test grabs
    //   Snapshots/snapshot_z<cut>_<n>.tif                                              snapshots and preview tiles
    // Cuts and planes have four digits, energies two, rows and columns three (counted from 1).
    public class DataStorageSettings
    {
        public const string FileCsvAligning = "aligning.csv";
        public const string ImageExtension = ".tif";

        public static class Debris
        {
            public const string DefaultImageExtForDebris = ".png";
            public const string TestDebrisImageNameFormat = "debris_z{0:0000}{1}";
            public const string RecognizedDebrisImageFileFormat = "debris_z{0:0000}_try{1:00}{2}";
            public const string LastClearImageFilename = "last_clear.png";
            public const string LastClearImageInfo = "last_clear.ini";
            public const string ViewSimilarityMapImageFileFormat = "similarity_z{0:0000}_try{1:00}.png";
            public const string ViewBlobsImageFileFormat = "blobs_z{0:0000}_try{1:00}.png";
            public const string DebrisCsvFilename = "debris.csv";
        }

        public DataStorageSettings(string rootFolder)
        {
            RootFolder = rootFolder ?? string.Empty;
        }

        public string RootFolder { get; }

        public string GetTilesetAligningDataPath(Guid tilesetGuid, AligningType aligningType, int physicalPlane, int energyIndex = -1)
        {
            var path = Path.Combine(GetTilesetPath(tilesetGuid), "Aligning", aligningType.ToString(), Invariant("z{0:0000}", physicalPlane));
            return energyIndex < 0 ? path : Path.Combine(path, Invariant("e{0:00}", energyIndex));
        }

        public string GetAligningImageFilename(string prefix, int energyIndex, string postFix)
        {
            return Invariant("{0}_e{1:00}_{2}{3}", prefix, energyIndex, postFix, ImageExtension);
        }

        public string GetAligningFinalImageFilename(double energy, string extension = ImageExtension)
        {
            return Invariant("final_{0:0}eV{1}", energy, extension);
        }

        public string GetTilesetSubDirPath(Guid tilesetGuid, TilesetSubDirs subDir, VsVersion version)
        {
            return Path.Combine(GetTilesetPath(tilesetGuid), version.ToString(), subDir.ToString());
        }

        public string GetDebrisDirPath(Guid tilesetGuid)
        {
            return Path.Combine(GetTilesetPath(tilesetGuid), "Debris");
        }

        public string GetFinalTileImagePath(TileInfo tileInfo, int channelIndex)
        {
            return Path.Combine(GetCutAndEnergyPath("Final", tileInfo), TileFileName(tileInfo, Invariant("_c{0}", channelIndex)));
        }

        public string GetFinalTileImageMiniPath(TileInfo tileInfo, int channelIndex)
        {
            return Path.Combine(GetCutAndEnergyPath("Thumbnails", tileInfo), TileFileName(tileInfo, Invariant("_c{0}", channelIndex)));
        }

        public string GetReferenceTileImagePath(TileInfo tileInfo)
        {
            return Path.Combine(GetCutPath("Reference", tileInfo), TileFileName(tileInfo, string.Empty));
        }

        public string GetTestingTileImagePath(TileInfo tileInfo)
        {
            return Path.Combine(GetCutAndEnergyPath("Testing", tileInfo), TileFileName(tileInfo, string.Empty));
        }

        public string GetReferenceOverviewImagePath(PlaneInfo planeInfo)
        {
            return Path.Combine(GetCutPath("Reference", planeInfo), "overview" + ImageExtension);
        }

        public string GetTestingOverviewImagePath(PlaneInfo planeInfo)
        {
            return Path.Combine(GetCutAndEnergyPath("Testing", planeInfo), "overview" + ImageExtension);
        }

        public string GetAligningImagePath(string prefix, string tilesetName, int energyIndex)
        {
            return Path.Combine(RootFolder, "Aligning", SafeName(tilesetName), Invariant("{0}_e{1:00}{2}", prefix, energyIndex, ImageExtension));
        }

        public string GetSnapshotImagePath(int cutIndex, int number)
        {
            return Path.Combine(RootFolder, "Snapshots", Invariant("snapshot_z{0:0000}_{1:000}{2}", cutIndex, number, ImageExtension));
        }

        private static string TileFileName(TileInfo tileInfo, string suffix)
        {
            var tileIndex = tileInfo?.TileIndex;
            return tileIndex == null
                ? "tile" + suffix + ImageExtension
                : Invariant("tile_y{0:000}_x{1:000}{2}{3}", tileIndex.Y + 1, tileIndex.X + 1, suffix, ImageExtension);
        }

        private string GetCutPath(string kind, PlaneInfo planeInfo)
        {
            if (planeInfo == null) return Path.Combine(RootFolder, kind);
            return Path.Combine(GetTilesetPath(planeInfo.TilesetGuid), kind, Invariant("z{0:0000}", planeInfo.CutIndex));
        }

        private string GetCutAndEnergyPath(string kind, PlaneInfo planeInfo)
        {
            if (planeInfo == null) return Path.Combine(RootFolder, kind);
            var energyIndex = planeInfo.EnergyInfo?.EnergyIndex ?? 0;
            return Path.Combine(GetTilesetPath(planeInfo.TilesetGuid), kind, Invariant("z{0:0000}_e{1:00}", planeInfo.CutIndex, energyIndex));
        }

        private string GetTilesetPath(Guid tilesetGuid)
        {
            return Path.Combine(RootFolder, tilesetGuid.ToString());
        }

        private static string SafeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "unnamed";
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        private static string Invariant(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

    public class ObservableState<T>
    {
        private readonly object locker = new object();
        private T value;

        public ObservableState(T initialValue = default(T))
        {
            value = initialValue;
        }

        public event Action ValueChanged;

        public T V
        {
            get { lock (locker) { return value; } }
        }

        public void Set(T newValue)
        {
            lock (locker)
            {
                if (EqualityComparer<T>.Default.Equals(value, newValue)) return;
                value = newValue;
            }
            ValueChanged?.Invoke();
        }
    }

    public class PublicStates
    {
        private PublicStates()
        {
        }

        public static PublicStates S { get; } = new PublicStates();

        public ObservableState<bool> PolishingIsRunning { get; } = new ObservableState<bool>();
        public ObservableState<bool> SBFIJob_IsRunning { get; } = new ObservableState<bool>();
        public ObservableState<bool> SBFIJob_IsStopping { get; } = new ObservableState<bool>();
        public ObservableState<StopType> SBFIJob_StopType { get; } = new ObservableState<StopType>(StopType.None);
        public ObservableState<bool> AligningOfSingleEnergyIsRunning { get; } = new ObservableState<bool>();
    }

    public static class DirUtils
    {
        public static void CreateDirectoryForPathIfNeeded(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var directory = Path.HasExtension(path) ? Path.GetDirectoryName(path) : path;
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }

    public static class DirectoryPathExtensions
    {
        public static void CreateDirectoryRecursively(this string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public static void DeleteDirectoryRecursively(this string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }

    public class AbortException : Exception
    {
        public AbortException()
        {
        }

        public AbortException(string message) : base(message)
        {
        }
    }

    public enum StopType
    {
        None,
        Stop,
        Pause,
        Abort,
        Unknown
    }

    public enum VsVersion
    {
        v1,
        VSv3
    }

    public enum TilesetSubDirs
    {
        AligningAnalysis,
        FullFrameOldWithPositionCorrection
    }

    public static class EnergyHelper
    {
        // Reference energy first, then the remaining energies in their natural order.
        public static int[] CreateCorrectEnergyPermutation(int numberOfEnergies, int referenceEnergyIndex)
        {
            if (numberOfEnergies <= 0) return new[] { -1 };
            var all = Enumerable.Range(0, numberOfEnergies);
            if (referenceEnergyIndex < 0 || referenceEnergyIndex >= numberOfEnergies) return all.ToArray();
            return new[] { referenceEnergyIndex }.Concat(all.Where(i => i != referenceEnergyIndex)).ToArray();
        }
    }

    public static class MathEx
    {
        public static double Deg2Rad(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }

    public static class Utils
    {
        private const double VoltageTolerance = 0.5;

        public static bool AreVoltagesTheSame(double voltage1, double voltage2)
        {
            return Math.Abs(voltage1 - voltage2) <= VoltageTolerance;
        }
    }

    public class LateralDisplacementSettings
    {
        public double LD_threshold { get; set; }
        public double LD_spacialKernelRadius { get; set; }
        public double LD_spacialFilterWidth { get; set; }
        public double LD_rangeFilterWidth { get; set; }
        public bool LD_simulation { get; set; }
    }

    public class LateralDisplacementCheckingResult
    {
        public bool IsLateralDisplacementPresent { get; set; }
    }

    public static class ImageQuality
    {
        private const int Bands = 8;

        // Compares the thumbnail with the previous cut's thumbnail band by band (8 horizontal bands, each
        // registered on its own): when the bands' horizontal shifts differ by more than LD_threshold thumbnail
        // pixels, part of the image slid sideways while it was scanned. Without both thumbnails of the same size
        // nothing is found. One CSV line per band is appended to phaseCorrelationCsvPath.
        public static LateralDisplacementCheckingResult CheckMiniImageForLateralDisplacement(
            string miniImagePath, string previousMiniImagePath, LateralDisplacementSettings settings,
            string phaseCorrelationCsvPath, int tryNumber, int cutIndex, int energyIndex)
        {
            var result = new LateralDisplacementCheckingResult();
            var current = Img.Load(miniImagePath);
            var previous = Img.Load(previousMiniImagePath);
            if (current == null || previous == null || current.width != previous.width || current.height != previous.height
                || current.height < Bands * 8)
            {
                return result;
            }
            if (settings != null && settings.LD_spacialKernelRadius > 0)
            {
                ImgFilter.Blur(current, (float)settings.LD_spacialKernelRadius);
                ImgFilter.Blur(previous, (float)settings.LD_spacialKernelRadius);
            }

            var bandHeight = current.height / Bands;
            var shifts = new List<double>();
            var lines = new List<string>();
            for (var band = 0; band < Bands; band++)
            {
                var info = RegistrationX.Register(Band(current, band, bandHeight), Band(previous, band, bandHeight), 25, Strategy.Strategy_1);
                if (info.Successfull)
                {
                    shifts.Add(info.ShiftInPixels.X);
                }
                lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}, {4:0.00}, {5:0.00}, {6:0.000}, {7}",
                    cutIndex, energyIndex, tryNumber, band, info.ShiftInPixels.X, info.ShiftInPixels.Y, info.Quality, info.Successfull));
            }

            var threshold = settings != null && settings.LD_threshold > 0 ? settings.LD_threshold : 1.0;
            result.IsLateralDisplacementPresent = shifts.Count >= 2 && shifts.Max() - shifts.Min() > threshold;

            if (!string.IsNullOrEmpty(phaseCorrelationCsvPath))
            {
                DirUtils.CreateDirectoryForPathIfNeeded(phaseCorrelationCsvPath);
                if (!File.Exists(phaseCorrelationCsvPath))
                {
                    lines.Insert(0, "cut, energy, try, band, dx[px], dy[px], quality, registered");
                }
                File.AppendAllLines(phaseCorrelationCsvPath, lines);
            }
            return result;
        }

        private static Img Band(Img img, int band, int bandHeight)
        {
            var data = new float[img.width * bandHeight];
            Array.Copy(img.data, band * bandHeight * img.width, data, 0, data.Length);
            return new Img(img.width, bandHeight, data);
        }
    }
}
