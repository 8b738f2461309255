// Stand-in for the host SEM plug-in: the acquisition parameters of a tile layer (ISemAcquisitionParameters and its parts), read from the project file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Plugin.SEM.Autofunctions;
using AutoFunctionLibrarySem.Interfaces.Settings;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.DataStructures.EarlyTermination;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Plugin.SEM.Interfaces
{
    public class SemAcquisitionParameters : ISemAcquisitionParameters
    {
        private readonly TileLayerData data;
        private readonly ITileLayer tileLayer;
        private bool isSelectedForAcquisition;

        /// <summary>The parameters of <paramref name="tileLayer"/> from its project file entry (defaults when null).</summary>
        public SemAcquisitionParameters(TileLayerData data, ITileLayer tileLayer)
        {
            this.data = data ?? new TileLayerData();
            this.tileLayer = tileLayer;
            isSelectedForAcquisition = this.data.SelectedForAcquisition;
            Mea = new SemMeaSettings(this.data.Mea ?? new SemMeaData());
            PositionAlignment = CreatePositionAlignmentSettings(this.data.PositionAlignment ?? new SemPositionAlignmentData(), tileLayer);
            AutofunctionsDefinitions = (this.data.Autofunctions ?? new List<SemAutofunctionData>())
                .Select(a => (IAutofunctionDefinition)new AutofunctionDefinition(a, PositionAlignment)).ToList();
            AutofunctionSelectedTilesLists = (this.data.SelectedTileLists ?? new List<SemTileListData>())
                .Select(l => (ISelectedTileList)new SelectedTileList(l)).ToList();
            Quads = (this.data.Quads ?? new List<SemQuadData>()).Select(q => (IQuadDefinition)new QuadDefinition(q)).ToList();
            VsAcquisitionParameters = new VsAcquisitionParameters(this.data, Quads);
            FocusSettings = new SemFocusSettings(this.data.Focus ?? new SemFocusData());
            ProcessingParameters = new ProcessingParameters(this.data.Planes);
            EarlyTerminationParameters = new EarlyTerminationParameters(this.data.EarlyTermination ?? new SemEarlyTerminationData());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public SemMeaSettings Mea { get; }
        public PositionAlignmentSettings PositionAlignment { get; }

        private static PositionAlignmentSettings CreatePositionAlignmentSettings(SemPositionAlignmentData data, ITileLayer tileLayer)
        {
            int width = Math.Max(1, data.ResolutionWidth);
            int height = data.ResolutionHeight;
            if (height <= 0)
            {
                double aspect = tileLayer != null && tileLayer.TilePixelWidth > 0 ? (double)tileLayer.TilePixelHeight / tileLayer.TilePixelWidth : 1;
                height = Math.Max(1, (int)Math.Round(width * aspect));
            }
            var initial = ToPair(data.InitialCorrection);
            return new PositionAlignmentSettings
            {
                Resolution = new ScanResolution(width, height),
                DwellTime = data.DwellTime,
                NumberOfFrames = Math.Max(1, data.Frames),
                ImagesToTryRegisterBackwards = Math.Max(1, data.ImagesToTryBackwards),
                UseOnlyReferenceEnergyForStabilization = data.UseOnlyReferenceEnergy,
                InitialCorrection = initial == null ? new BeamShiftXYCorrection(0, 0) : new BeamShiftXYCorrection(initial)
            };
        }
        public ISemMeaSettingsCheckable MeaSettings => Mea;
        public IList<IAutofunctionDefinition> AutofunctionsDefinitions { get; }
        public IList<ISelectedTileList> AutofunctionSelectedTilesLists { get; }
        public IList<IQuadDefinition> Quads { get; }
        public bool DriftCorrected => data.DriftCorrected;
        public bool LongTermDriftCorrection => data.LongTermDriftCorrection;
        public int AcquisitionType => data.AcquisitionType;
        public int LineIntegration => Math.Max(1, data.LineIntegration);
        public int ScanInterlacing => Math.Max(1, data.ScanInterlacing);
        public BeamType BeamType => data.BeamType;
        public IVsAcquisitionParameters VsAcquisitionParameters { get; }
        public JobType CurrentJobType => data.JobType;
        public ScanResolution ScanResolution => new ScanResolution(tileLayer?.TilePixelWidth ?? 0, tileLayer?.TilePixelHeight ?? 0);
        public Time DwellTime => new Time(data.DwellTime);
        public Length Hfw => tileLayer?.TileHfw ?? new Length(0);
        public IReducedAreaParameters ReducedAreaParameters { get; } = new ReducedAreaParameters();
        public IFocusSettings FocusSettings { get; }
        public IProcessingParameters ProcessingParameters { get; }
        public bool IsUsedInDebrisAnalysis => data.UsedInDebrisAnalysis;
        public IEarlyTerminationParameters EarlyTerminationParameters { get; }
        public double HfwCorrectionMultiplier { get; set; } = 1;
        public double ScanRotationCorrectionOffset { get; set; }

        public bool IsSelectedForAcquisition
        {
            get => isSelectedForAcquisition;
            set
            {
                if (isSelectedForAcquisition == value) return;
                isSelectedForAcquisition = value;
                data.SelectedForAcquisition = value;
                OnPropertyChanged(nameof(IsSelectedForAcquisition));
            }
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal static Pair<double> ToPair(double[] values)
        {
            return values != null && values.Length >= 2 ? new Pair<double>(values[0], values[1]) : null;
        }

        internal static double[] ToArray(Pair<double> pair)
        {
            return pair == null ? null : new[] { pair.X, pair.Y };
        }
    }

    /// <summary>MEA settings: the energy levels; the used ones are the selected ones and always the reference.</summary>
    public class SemMeaSettings : ISemMeaSettingsCheckable
    {
        private readonly SemMeaData data;
        private readonly List<SemMeaEnergyLevel> levels;
        private SemMeaSettings source;

        public SemMeaSettings(SemMeaData data)
        {
            this.data = data;
            levels = (data.EnergyLevels ?? new List<SemEnergyLevelData>()).Select(l => new SemMeaEnergyLevel(l)).ToList();
        }

        public bool IsCustom => data.IsCustom;
        public Guid ReferencedTileLayerGuid => data.ReferencedTileLayerGuid;
        public bool ApplyAlignments => source?.ApplyAlignments ?? data.ApplyAlignments;
        public IReadOnlyList<SemMeaEnergyLevel> Levels => source?.Levels ?? levels;
        public IReadOnlyList<ISemMeaEnergyLevel> EnergyLevels => Levels.ToList<ISemMeaEnergyLevel>();
        public int NumberOfEnergyLevels => Levels.Count;

        public int ReferenceEnergyIndex
        {
            get
            {
                if (source != null) return source.ReferenceEnergyIndex;
                return levels.Count == 0 ? -1 : Math.Max(0, Math.Min(levels.Count - 1, data.ReferenceEnergyIndex));
            }
        }

        public IReadOnlyList<ISemMeaEnergyLevel> UsedEnergyLevels =>
            Levels.Where((level, index) => level.IsSelected || index == ReferenceEnergyIndex).ToList<ISemMeaEnergyLevel>();

        public int NumberOfUsedEnergyLevels => UsedEnergyLevels.Count;

        public int UsedEnergiesReferenceEnergyIndex =>
            ReferenceEnergyIndex < 0 ? -1 : Levels.Take(ReferenceEnergyIndex).Count(level => level.IsSelected);

        public ISemMeaEnergyLevel ReferenceEnergyLevel => ReferenceEnergyIndex < 0 ? null : Levels[ReferenceEnergyIndex];
        public int ReferenceNumberOfFrames => ReferenceEnergyLevel?.NumberOfFrames ?? Math.Max(1, data.ReferenceNumberOfFrames);

        /// <summary>Not custom: the energies are those of the referenced tile layer.</summary>
        public void UseEnergiesOf(SemMeaSettings referenced)
        {
            source = referenced == this ? null : referenced;
        }
    }

    public class SemMeaEnergyLevel : ISemMeaEnergyLevel
    {
        private readonly SemEnergyLevelData data;

        public SemMeaEnergyLevel(SemEnergyLevelData data)
        {
            this.data = data;
            Optics = new SemMeaEnergyLevelOptics(data.Optics ?? (data.Optics = new SemOpticsData()));
        }

        public bool IsSelected => data.Selected;
        public Voltage? BeamHighVoltage => data.HighVoltage.HasValue ? new Voltage(data.HighVoltage.Value) : (Voltage?)null;
        public Current BeamCurrent => new Current(data.BeamCurrent);
        public Length? Depth => data.Depth.HasValue ? new Length(data.Depth.Value) : (Length?)null;
        public int NumberOfFrames => Math.Max(1, data.Frames);
        public SemMeaEnergyLevelOptics Optics { get; }
        public ISemMeaEnergyLevelSettingParameters SemMeaEnergyLevelOptics => Optics;
    }

    /// <summary>Optical settings of an energy level (or of the surface analysis area); written back after aligning.</summary>
    public class SemMeaEnergyLevelOptics : ISemMeaEnergyLevelSettingParameters
    {
        private readonly SemOpticsData data;

        public SemMeaEnergyLevelOptics(SemOpticsData data)
        {
            this.data = data ?? new SemOpticsData();
        }

        public Pair<double> PositionShift => SemAcquisitionParameters.ToPair(data.PositionShift);
        public Pair<double> SourceTilt => SemAcquisitionParameters.ToPair(data.SourceTilt);
        public double? Gain => data.Gain;
        public double? Offset => data.Offset;
        public double? WorkingDistance => data.WorkingDistance;
        public Pair<double> LensAlignment => SemAcquisitionParameters.ToPair(data.LensAlignment);
        public Pair<double> StigmatorCenteringX => SemAcquisitionParameters.ToPair(data.StigmatorCenteringX);
        public Pair<double> StigmatorCenteringY => SemAcquisitionParameters.ToPair(data.StigmatorCenteringY);
        public Pair<double> Stigmator => SemAcquisitionParameters.ToPair(data.Stigmator);

        /// <summary>Takes the set values; the image shift (beam coordinates) goes back to a stage position shift.</summary>
        public void Apply(OpticalSettings settings, double scanRotationDeg)
        {
            if (settings == null) return;
            lock (data)
            {
                if (settings.ImageShift != null)
                {
                    double angle = scanRotationDeg * Math.PI / 180.0;
                    double bx = settings.ImageShift.DeltaX, by = settings.ImageShift.DeltaY;
                    data.PositionShift = new[] { Math.Cos(angle) * bx - Math.Sin(angle) * by, Math.Sin(angle) * bx + Math.Cos(angle) * by };
                }
                data.SourceTilt = SemAcquisitionParameters.ToArray(settings.SourceTilt) ?? data.SourceTilt;
                data.Gain = settings.Contrast ?? data.Gain;
                data.Offset = settings.Brightness ?? data.Offset;
                data.WorkingDistance = settings.WD ?? data.WorkingDistance;
                data.LensAlignment = SemAcquisitionParameters.ToArray(settings.LensAlign) ?? data.LensAlignment;
                data.StigmatorCenteringX = SemAcquisitionParameters.ToArray(settings.StigmatorCenteringX) ?? data.StigmatorCenteringX;
                data.StigmatorCenteringY = SemAcquisitionParameters.ToArray(settings.StigmatorCenteringY) ?? data.StigmatorCenteringY;
                data.Stigmator = SemAcquisitionParameters.ToArray(settings.Stigmator) ?? data.Stigmator;
            }
        }
    }

    public class AutofunctionDefinition : IAutofunctionDefinition
    {
        private readonly SemAutofunctionData data;

        public AutofunctionDefinition(SemAutofunctionData data, IPositionAlignmentSettings positionAlignmentSettings)
        {
            this.data = data;
            var info = FindInfo(data.Name);
            Name = info?.DisplayName ?? data.Name;
            AutofunctionDescription = new AutofunctionDescription(data.ClassName ?? info?.ClassName ?? data.Name);
            if (AutofunctionDescription.Name == AutofunctionsHelper.positionAlignmentInfo.ClassName)
            {
                Settings = positionAlignmentSettings as ISettings;
            }
        }

        public string Name { get; }
        public IAutofunctionDescription AutofunctionDescription { get; }
        /// <summary>The position alignment settings for position alignments; none for the others (they use their defaults).</summary>
        public ISettings Settings { get; }
        public bool AlignSelected => data.Full;
        public bool BriefSelected => data.Brief;
        public bool LocalSelected => data.Local;
        public bool OnceSelected => data.Once;
        public Guid? SelectedTilesListGuid => data.SelectedTileListGuid;

        /// <summary>The AutofunctionsHelper entry with this display name (any letter case).</summary>
        public static AutoFunctionInfo FindInfo(string displayName)
        {
            return typeof(AutofunctionsHelper).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(f => f.FieldType == typeof(AutoFunctionInfo))
                .Select(f => (AutoFunctionInfo)f.GetValue(null))
                .FirstOrDefault(i => string.Equals(i.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class AutofunctionDescription : IAutofunctionDescription
    {
        public AutofunctionDescription(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class SelectedTileList : ISelectedTileList
    {
        public SelectedTileList(SemTileListData data)
        {
            Guid = data.Guid;
            SelectedTiles = (data.Tiles ?? new List<TileIndexData>()).Select(t => new TileCoord { Column = t.Column, Row = t.Row }).ToList();
        }

        public Guid Guid { get; }
        public IList<TileCoord> SelectedTiles { get; }
    }

    public class QuadDefinition : IQuadDefinition
    {
        public QuadDefinition(SemQuadData data)
        {
            QuadIndex = data.Index;
            Enabled = data.Enabled;
            if (!string.IsNullOrEmpty(data.Detector) && Enum.TryParse(data.Detector, true, out DetectorType detector))
            {
                Detector = detector;
            }
        }

        public int QuadIndex { get; }
        public DetectorType? Detector { get; }
        public bool Enabled { get; }
    }

    /// <summary>VS acquisition parameters; the drift corrections are updated by the jobs (through the synchronizer).</summary>
    public class VsAcquisitionParameters : IVsAcquisitionParameters
    {
        private readonly TileLayerData data;

        public VsAcquisitionParameters(TileLayerData data, IList<IQuadDefinition> quads)
        {
            this.data = data;
            Quads = quads;
            ReferenceQuad = quads.FirstOrDefault(q => data.ReferenceQuad.HasValue && q.QuadIndex == data.ReferenceQuad.Value)
                ?? quads.FirstOrDefault(q => q.Enabled) ?? quads.FirstOrDefault()
                ?? new QuadDefinition(new SemQuadData { Index = data.ReferenceQuad ?? 1 });
            LongTermDriftCorrection = SemAcquisitionParameters.ToPair(data.LongTermCorrection) ?? new Pair<double>(0, 0);
            LastOverviewCorrection = SemAcquisitionParameters.ToPair(data.LastOverviewCorrection) ?? new Pair<double>(0, 0);
            foreach (var correction in data.LastCorrections ?? new List<SemTileCorrectionData>())
            {
                LastCorrections[new Pair<int>(correction.Column, correction.Row)] = SemAcquisitionParameters.ToPair(correction.Correction) ?? new Pair<double>(0, 0);
            }
        }

        public bool UseCustomBeamCurrent => data.UseCustomBeamCurrent;
        public bool UseBeamMode => data.BeamMode.HasValue;
        public BeamMode? BeamMode => (BeamMode?)data.BeamMode;
        public IList<IQuadDefinition> Quads { get; }
        public IQuadDefinition ReferenceQuad { get; }
        public bool DriftCorrected => data.DriftCorrected;
        public int AcquireEveryNthCut => Math.Max(1, data.AcquireEveryNthCut);
        public Pair<double> LongTermDriftCorrection { get; }
        public Pair<double> LastOverviewCorrection { get; }
        public IDictionary<Pair<int>, Pair<double>> LastCorrections { get; } = new Dictionary<Pair<int>, Pair<double>>();
    }

    public class SemFocusSettings : IFocusSettings
    {
        private readonly SemFocusData data;

        public SemFocusSettings(SemFocusData data)
        {
            this.data = data;
            FocusInterpolationData = new FocusInterpolationData(data.InterpolationPoints ?? new List<double[]>());
            FocusStackingData = new FocusStackingData(data);
            var p = data.FixedPosition;
            FixedFocusPosition = p != null && p.Length >= 2 ? new Position(p[0], p[1], p.Length >= 3 ? p[2] : (double?)null) : default(Position);
        }

        public FocusStrategy CurrentFocusStrategy => data.Strategy;
        public bool UseFocalPlane => data.UseFocalPlane;
        public Length FixedFocusValue => new Length(data.FixedValue);
        public IFocusInterpolationData FocusInterpolationData { get; }
        public Position FixedFocusPosition { get; }
        public IFocusStackingData FocusStackingData { get; }
        public bool FocalPlaneAvailable => data.UseFocalPlane;
    }

    public class FocusInterpolationData : IFocusInterpolationData
    {
        private readonly List<double[]> points;

        public FocusInterpolationData(List<double[]> points)
        {
            this.points = points;
        }

        public bool AreValid => points.Count >= 3 && points.Take(3).All(p => p != null && p.Length >= 3);
        public Position? StageLocation1 => Location(0);
        public Position? StageLocation2 => Location(1);
        public Position? StageLocation3 => Location(2);
        public double WorkingDistance1 => Distance(0);
        public double WorkingDistance2 => Distance(1);
        public double WorkingDistance3 => Distance(2);

        private Position? Location(int i)
        {
            return i < points.Count && points[i]?.Length >= 2 ? new Position(points[i][0], points[i][1]) : (Position?)null;
        }

        private double Distance(int i)
        {
            return i < points.Count && points[i]?.Length >= 3 ? points[i][2] : 0;
        }
    }

    public class FocusStackingData : IFocusStackingData
    {
        private readonly SemFocusData data;

        public FocusStackingData(SemFocusData data)
        {
            this.data = data;
        }

        public bool IsFocusStackEnabled => data.FocusStacking && data.StackPlanes > 1;
        public bool IsFocusStrategyOrAutoFocusSelected => data.StackAroundFocus;
        public Length TopFocusPlane => new Length(data.StackTop);
        public Length BottomFocusPlane => new Length(data.StackBottom);
        public Length TotalStackDepth => new Length(Math.Abs(data.StackTop - data.StackBottom));
        public int NumberOfPlanes => Math.Max(1, data.StackPlanes);
    }

    public class ProcessingParameters : IProcessingParameters
    {
        public ProcessingParameters(IEnumerable<SemPlaneData> planes)
        {
            foreach (var plane in planes ?? Enumerable.Empty<SemPlaneData>())
            {
                PlaneInfos[plane.Index] = new ProcessingPlaneInfo(plane.Index, plane.BoundToNext);
            }
        }

        public IDictionary<int, IProcessingPlaneInfo> PlaneInfos { get; } = new Dictionary<int, IProcessingPlaneInfo>();
    }

    public class ProcessingPlaneInfo : IProcessingPlaneInfo
    {
        public ProcessingPlaneInfo(int planeIndex, bool isBoundToNext)
        {
            PlaneIndex = planeIndex;
            IsBoundToNext = isBoundToNext;
        }

        public int PlaneIndex { get; }
        public bool IsBoundToNext { get; }
    }

    public class EarlyTerminationParameters : IEarlyTerminationParameters
    {
        public EarlyTerminationParameters(SemEarlyTerminationData data)
        {
            TerminateBasedOnTime = data.ByTime;
            MakeRectangularTileSet = data.MakeRectangular;
            MaximumRunTime = TimeSpan.FromSeconds(Math.Max(0, data.MaxRunTimeSeconds));
        }

        public bool TerminateBasedOnTime { get; }
        public bool MakeRectangularTileSet { get; }
        public TimeSpan MaximumRunTime { get; }
    }

    /// <summary>No reduced area: the whole tile is scanned.</summary>
    public class ReducedAreaParameters : IReducedAreaParameters
    {
        public System.Windows.Rect? ToRect()
        {
            return null;
        }
    }
}
