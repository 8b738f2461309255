// Stand-in for the host SEM plug-in: Plugin.SEM.Infrastructure
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Imaging;

namespace Plugin.SEM.Infrastructure
{
    public class DataStorage
    {
        private readonly DataStorageSettings settings;
        private readonly HashSet<string> storedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object locker = new object();

        public DataStorage(string rootFolder)
        {
            settings = new DataStorageSettings(rootFolder);
        }

        public string StoreFinalTileImage(AdornedImage image, TileInfo tileInfo, int channelIndex)
        {
            return Record(image, settings.GetFinalTileImagePath(tileInfo, channelIndex));
        }

        public string StoreFinalTileImageMini(AdornedImage image, TileInfo tileInfo, int channelIndex)
        {
            return Record(image, settings.GetFinalTileImageMiniPath(tileInfo, channelIndex));
        }

        public string StoreTestingTileImage(AdornedImage image, TileInfo tileInfo)
        {
            return Record(image, settings.GetTileImagePath("Testing", tileInfo, 0));
        }

        public string StoreReferenceTileImage(AdornedImage image, TileInfo tileInfo)
        {
            return Record(image, settings.GetTileImagePath("Reference", tileInfo, 0));
        }

        public AdornedImage TryLoadReferenceTileImage(TileInfo tileInfo, int cutOffset)
        {
            // Nothing is written to disk by this stand-in, so there is never a stored image to load.
            return null;
        }

        public string StoreTestingOverviewImage(AdornedImage image, PlaneInfo planeInfo)
        {
            return Record(image, settings.GetOverviewImagePath("Testing", planeInfo, 0));
        }

        public string StoreReferenceOverviewImage(AdornedImage image, PlaneInfo planeInfo)
        {
            return Record(image, settings.GetOverviewImagePath("Reference", planeInfo, 0));
        }

        public AdornedImage TryLoadReferenceOverviewImage(PlaneInfo planeInfo, int cutOffset)
        {
            return null;
        }

        public string StoreAligningImage(AdornedImage image, string prefix, string tilesetName, int energyIndex)
        {
            return Record(image, settings.GetAligningImagePath(prefix, tilesetName, energyIndex));
        }

        public AdornedImage LoadAligningImage(string prefix, string tilesetName, int energyIndex)
        {
            return null;
        }

        public string StoreSnapshotImage(AdornedImage image, int cutIndex)
        {
            return Record(image, settings.GetSnapshotImagePath(cutIndex));
        }

        private string Record(AdornedImage image, string path)
        {
            if (image != null)
            {
                lock (locker)
                {
                    storedPaths.Add(path);
                }
            }
            return path;
        }
    }

    public class DataStorageSettings
    {
        public const string FileCsvAligning = "aligning.csv";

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
            return Invariant("{0}_e{1:00}_{2}.tif", prefix, energyIndex, postFix);
        }

        public string GetAligningFinalImageFilename(double energy, string extension = ".tif")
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

        public string GetFinalTileImageMiniPath(TileInfo tileInfo, int channelIndex)
        {
            return GetTileImagePath("Thumbnails", tileInfo, channelIndex);
        }

        internal string GetFinalTileImagePath(TileInfo tileInfo, int channelIndex)
        {
            return GetTileImagePath("Final", tileInfo, channelIndex);
        }

        internal string GetTileImagePath(string kind, TileInfo tileInfo, int channelIndex)
        {
            var tileIndex = tileInfo?.TileIndex;
            var name = tileIndex == null
                ? Invariant("tile_c{0}.tif", channelIndex)
                : Invariant("tile_y{0:000}_x{1:000}_c{2}.tif", tileIndex.Y + 1, tileIndex.X + 1, channelIndex);
            return Path.Combine(GetPlanePath(kind, tileInfo), name);
        }

        internal string GetOverviewImagePath(string kind, PlaneInfo planeInfo, int channelIndex)
        {
            return Path.Combine(GetPlanePath(kind, planeInfo), Invariant("overview_c{0}.tif", channelIndex));
        }

        internal string GetAligningImagePath(string prefix, string tilesetName, int energyIndex)
        {
            return Path.Combine(RootFolder, "Aligning", tilesetName ?? string.Empty, Invariant("{0}_e{1:00}.tif", prefix, energyIndex));
        }

        internal string GetSnapshotImagePath(int cutIndex)
        {
            return Path.Combine(RootFolder, "Snapshots", Invariant("snapshot_z{0:0000}_{1:N}.tif", cutIndex, Guid.NewGuid()));
        }

        private string GetPlanePath(string kind, PlaneInfo planeInfo)
        {
            if (planeInfo == null) return Path.Combine(RootFolder, kind);
            var energyIndex = planeInfo.EnergyInfo?.EnergyIndex ?? 0;
            return Path.Combine(GetTilesetPath(planeInfo.TilesetGuid), kind, Invariant("z{0:0000}_e{1:00}", planeInfo.CutIndex, energyIndex));
        }

        private string GetTilesetPath(Guid tilesetGuid)
        {
            return Path.Combine(RootFolder, tilesetGuid.ToString());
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
        public static LateralDisplacementCheckingResult CheckMiniImageForLateralDisplacement(
            string miniImagePath, string previousMiniImagePath, LateralDisplacementSettings settings,
            string phaseCorrelationCsvPath, int tryNumber, int cutIndex, int energyIndex)
        {
            // No image analysis in the stand-in: report a clean image.
            return new LateralDisplacementCheckingResult { IsLateralDisplacementPresent = false };
        }
    }
}
