// Stand-in for the host SEM plug-in: its part of the project file (acquisition parameters, SBFI settings, application settings).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Common.Metadata;

namespace Maps.Plugins.Data
{
    // Lists with default items are replaced, not added to, by the file's lists.
    // Units: lengths in meters, times in seconds, voltages in volts, currents in amperes; pairs are [x, y].

    /// <summary>The SEM plug-in's acquisition parameters of a tile layer.</summary>
    public partial class TileLayerData
    {
        public bool SelectedForAcquisition { get; set; } = true;
        public BeamType BeamType { get; set; } = BeamType.Electron;
        public JobType JobType { get; set; } = JobType.MultiEnergy;
        public int AcquisitionType { get; set; }
        public double DwellTime { get; set; } = 1e-6;
        public int LineIntegration { get; set; } = 1;
        public int ScanInterlacing { get; set; } = 1;
        public bool DriftCorrected { get; set; }
        public bool LongTermDriftCorrection { get; set; }
        public int AcquireEveryNthCut { get; set; } = 1;
        public bool UseCustomBeamCurrent { get; set; }
        /// <summary>Optical use case of the beam (an index); none when left out.</summary>
        public int? BeamMode { get; set; }
        public bool UsedInDebrisAnalysis { get; set; }
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<SemQuadData> Quads { get; set; } = new List<SemQuadData> { new SemQuadData() };
        /// <summary>Index of the reference quad; the first enabled quad when left out.</summary>
        public int? ReferenceQuad { get; set; }
        public SemMeaData Mea { get; set; } = new SemMeaData();
        public List<SemAutofunctionData> Autofunctions { get; set; } = new List<SemAutofunctionData>();
        public List<SemTileListData> SelectedTileLists { get; set; } = new List<SemTileListData>();
        public SemFocusData Focus { get; set; } = new SemFocusData();
        public SemEarlyTerminationData EarlyTermination { get; set; } = new SemEarlyTerminationData();
        public SemPositionAlignmentData PositionAlignment { get; set; } = new SemPositionAlignmentData();
        /// <summary>Drift corrections found by earlier runs (beam shift, m); written back by the jobs.</summary>
        public double[] LongTermCorrection { get; set; }
        public double[] LastOverviewCorrection { get; set; }
        public List<SemTileCorrectionData> LastCorrections { get; set; } = new List<SemTileCorrectionData>();
        /// <summary>Planes already holding data (processing parameters).</summary>
        public List<SemPlaneData> Planes { get; set; } = new List<SemPlaneData>();
    }

    public class SemQuadData
    {
        public int Index { get; set; } = 1;
        /// <summary>Detector name (a DetectorType name); none when left out.</summary>
        public string Detector { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class SemMeaData
    {
        /// <summary>False with a ReferencedTileLayerGuid: the energies of that tile layer are used.</summary>
        public bool IsCustom { get; set; } = true;
        public Guid ReferencedTileLayerGuid { get; set; }
        public bool ApplyAlignments { get; set; } = true;
        public int ReferenceEnergyIndex { get; set; }
        /// <summary>Frames when no energy level is given.</summary>
        public int ReferenceNumberOfFrames { get; set; } = 1;
        public List<SemEnergyLevelData> EnergyLevels { get; set; } = new List<SemEnergyLevelData>();
    }

    public class SemEnergyLevelData
    {
        public double? HighVoltage { get; set; }
        public double? Depth { get; set; }
        public double BeamCurrent { get; set; } = 100e-12;
        public int Frames { get; set; } = 1;
        /// <summary>Used in the acquisition (the reference energy is always used).</summary>
        public bool Selected { get; set; } = true;
        public SemOpticsData Optics { get; set; } = new SemOpticsData();
    }

    public class SemOpticsData
    {
        /// <summary>Stage-coordinate shift of this energy's image against the reference energy, m.</summary>
        public double[] PositionShift { get; set; }
        public double[] SourceTilt { get; set; }
        /// <summary>Detector contrast of the reference quad.</summary>
        public double? Gain { get; set; }
        /// <summary>Detector brightness of the reference quad.</summary>
        public double? Offset { get; set; }
        public double? WorkingDistance { get; set; }
        public double[] LensAlignment { get; set; }
        public double[] StigmatorCenteringX { get; set; }
        public double[] StigmatorCenteringY { get; set; }
        public double[] Stigmator { get; set; }
    }

    public class SemAutofunctionData
    {
        /// <summary>Display name, as in AutofunctionsHelper (e.g. "Focus", "Position Alignment").</summary>
        public string Name { get; set; }
        /// <summary>Class name; taken from AutofunctionsHelper by the display name when left out.</summary>
        public string ClassName { get; set; }
        public bool Full { get; set; }
        public bool Brief { get; set; }
        public bool Local { get; set; }
        public bool Once { get; set; }
        public Guid? SelectedTileListGuid { get; set; }
    }

    public class SemTileListData
    {
        public Guid Guid { get; set; }
        public List<TileIndexData> Tiles { get; set; } = new List<TileIndexData>();
    }

    public class SemTileCorrectionData
    {
        public int Column { get; set; }
        public int Row { get; set; }
        public double[] Correction { get; set; }
    }

    public class SemPlaneData
    {
        public int Index { get; set; }
        public bool BoundToNext { get; set; }
    }

    public class SemFocusData
    {
        public FocusStrategy Strategy { get; set; } = FocusStrategy.None;
        public bool UseFocalPlane { get; set; }
        /// <summary>Working distance of the fixed strategy, m.</summary>
        public double FixedValue { get; set; } = 4e-3;
        /// <summary>Stage position [x, y] (or [x, y, z]) where the fixed value holds.</summary>
        public double[] FixedPosition { get; set; }
        /// <summary>Three points [x, y, working distance] of the interpolated strategy.</summary>
        public List<double[]> InterpolationPoints { get; set; } = new List<double[]>();
        public bool FocusStacking { get; set; }
        /// <summary>The stack is centred on the focus the strategy or autofocus gave (else between top and bottom).</summary>
        public bool StackAroundFocus { get; set; }
        public double StackTop { get; set; } = 4e-3;
        public double StackBottom { get; set; } = 4e-3;
        public int StackPlanes { get; set; } = 1;
    }

    public class SemEarlyTerminationData
    {
        public bool ByTime { get; set; }
        public double MaxRunTimeSeconds { get; set; } = 3600;
        public bool MakeRectangular { get; set; }
    }

    public class SemPositionAlignmentData
    {
        public int ResolutionWidth { get; set; } = 512;
        /// <summary>Height of the stabilization image; from the tile's aspect ratio when left out.</summary>
        public int ResolutionHeight { get; set; }
        public double DwellTime { get; set; } = 1e-6;
        public int Frames { get; set; } = 1;
        public int ImagesToTryBackwards { get; set; } = 1;
        public bool UseOnlyReferenceEnergy { get; set; }
        public double[] InitialCorrection { get; set; }
    }

    /// <summary>The SEM plug-in's parameters of the surface analysis (debris checking) area.</summary>
    public partial class SurfaceAnalysisAreaData
    {
        public double PixelSizeNm { get; set; } = 50;
        public int LineIntegration { get; set; } = 1;
        public int ScanInterlacing { get; set; } = 1;
        public bool DriftCorrected { get; set; }
        public int Frames { get; set; } = 1;
        public double DwellTime { get; set; } = 1e-6;
        public int BitDepth { get; set; } = 8;
        /// <summary>Left out: the highest reference energy of the tile layers.</summary>
        public double? HighVoltage { get; set; }
        public double? BeamCurrent { get; set; }
        public SemOpticsData Optics { get; set; } = new SemOpticsData();
        public double[] LongTermDriftCorrection { get; set; }
    }

    public partial class SemData
    {
        public JobType JobType { get; set; } = JobType.MultiEnergy;
        public SemVsJobData VsJob { get; set; } = new SemVsJobData();
        public SemAppSettingsData AppSettings { get; set; } = new SemAppSettingsData();
    }

    /// <summary>SBFI (VS job) settings.</summary>
    public class SemVsJobData
    {
        public double SliceThickness { get; set; } = 40e-9;
        public int? NumberOfSlicesToPerform { get; set; } = 5;
        public int TotalNumberOfSlicesPerformed { get; set; }
        /// <summary>m/s.</summary>
        public double CuttingVelocity { get; set; } = 200e-6;
        public double KnifeBeforeSlice { get; set; } = 2e-3;
        public double KnifeAfterSlice { get; set; } = 1e-3;
        public double FeedLastCuttingPosition { get; set; } = 100e-6;
        public bool AlignAfterMSlices { get; set; }
        public int MSlices { get; set; } = 30;
        public bool AlignAfterNMinutes { get; set; }
        public int NMinutes { get; set; } = 300;
        public bool CheckDebrisAfterCut { get; set; } = true;
    }

    public class SemAppSettingsData : ISemAppSettings
    {
        public SemStabilizationData Stabilization { get; set; } = new SemStabilizationData();
        public SemDebrisAnalysisData DebrisAnalysis { get; set; } = new SemDebrisAnalysisData();
        public SemImageAnalysisData ImageAnalysis { get; set; } = new SemImageAnalysisData();
        public SemProcessingData Processing { get; set; } = new SemProcessingData();
        public SemSlicerData Slicer { get; set; } = new SemSlicerData();
        public SemInstrumentData Instrument { get; set; } = new SemInstrumentData();
        public bool AFLib_SaveDiagnosticsImages { get; set; }

        ISemStabilizationSettings ISemAppSettings.Stabilization => Stabilization ?? new SemStabilizationData();
        IImageAnalysisSettings ISemAppSettings.ImageAnalysis => ImageAnalysis ?? new SemImageAnalysisData();
        IDebrisAnalysisSettings ISemAppSettings.DebrisAnalysis => DebrisAnalysis ?? new SemDebrisAnalysisData();
        ISemProcessingSettings ISemAppSettings.Processing => Processing ?? new SemProcessingData();
        ISemSlicerSettings ISemAppSettings.Slicer => Slicer ?? new SemSlicerData();
        ISemInstrumentSettings ISemAppSettings.Instrument => Instrument ?? new SemInstrumentData();
    }

    public class SemStabilizationData : ISemStabilizationSettings
    {
        public bool SaveTestingImages { get; set; }
        public bool StabilizeToSem { get; set; } = true;
        public int MaxNumberOfBadlyRegisteredInRow { get; set; } = 3;
        public bool StopAfterFailedRegistration { get; set; }
    }

    public class SemDebrisAnalysisData : IDebrisAnalysisSettings
    {
        public double Threshold1 { get; set; } = 0.3;
        public double Threshold2 { get; set; } = 0.6;
        public double ImagesAreSameThreshold { get; set; } = 0.98;
        public int DebrisDecisionStrategy { get; set; } = 1;
        public double SignificantDebrisSizeInProcent { get; set; } = 1;
        public int LastClearImageUsableForNextNCuts { get; set; } = 3;
        public int NumberOfTriesToGetRidOfDebris { get; set; } = 2;
        public int NumberOfKnifeMovesToRemoveDebris { get; set; } = 2;
        public double KnifeAfterCutMinusOffsetInMM { get; set; } = 0.1;
        public double KnifeBeforeCutPlusOffsetInMM { get; set; } = 0.1;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public IList<double> FeedDownByNM_plusDirection { get; set; } = new List<double> { 30, 60, 90 };
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public IList<double> FeedDownByNM_minusDirection { get; set; } = new List<double> { 30, 60, 90 };
        public double MinPixelSize_NMPX { get; set; } = 5;
        public double MaxPixelSize_NMPX { get; set; } = 200;
    }

    public class SemImageAnalysisData : IImageAnalysisSettings
    {
        public bool DoLateralDisplacementAnalysis { get; set; }
        public double LD_threshold { get; set; } = 0.5;
        public int LD_spacialKernelRadius { get; set; } = 5;
        public double LD_spacialFilterWidth { get; set; } = 3;
        public double LD_rangeFilterWidth { get; set; } = 20;
        public bool LD_simulation { get; set; }
        public double LD_MaxHFV_um { get; set; } = 100;
        public int LD_NumberOfTries { get; set; } = 3;
    }

    public class SemProcessingData : ISemProcessingSettings
    {
        public bool CreateThumbnails { get; set; } = true;
        public int ThumbnailsWidth { get; set; } = 256;
    }

    public class SemSlicerData : ISemSlicerSettings
    {
        public double SampleBackStep_nm { get; set; } = 100;
        public int DelayBeforeKnifeStartsCut_ms { get; set; }
    }

    public class SemInstrumentData : ISemInstrumentSettings
    {
        public bool UnpauseCamWhenSlicerIsMoving { get; set; }
    }
}
