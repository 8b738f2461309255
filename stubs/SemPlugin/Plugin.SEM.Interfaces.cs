// Stand-in for the host SEM plug-in: Plugin.SEM.Interfaces
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using AutoFunctionLibrarySem.Interfaces.Settings;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.DataStructures.EarlyTermination;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Interfaces;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;

using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Plugin.SEM.Interfaces
{
    public interface ISemProjectHelper
    {
        event EventHandler<EventArgs<string>> SemProjectSettingsChanged;

        ISemSettingsService SemSettingsService { get; }
        IMapsInteroperability Maps { get; }
        IFocalReferencePlaneService FocalReferencePlaneService { get; }
        ISemProjectSettings SemProjectSettings { get; }
        ISemJobTypeService JobTypeService { get; }
        ISemProject CurrentProject { get; }

        ITileLayer FindTilelayer(Guid tileLayerGuid);
        ISemAcquisitionParameters GetTilesetParameters(ITileLayer tileLayer);
        IAnnotationLayer GetSurfaceAnalysisArea(out ISurfaceAnalysisAreaParameters parameters);
        ITileLayer FindTilesetAndParametersWithHighestReferenceEnergy(out ISemAcquisitionParameters tilesetParameters);
    }

    public interface ISemProject
    {
        string FileSystemLocation { get; }
    }

    public interface ISemProjectSettings
    {
        IVsJobSettings VsJobSettings { get; }
    }

    public interface ISemJobTypeService
    {
        JobType JobType { get; }
    }

    public interface ISemAcquisitionParameters : INotifyPropertyChanged
    {
        ISemMeaSettingsCheckable MeaSettings { get; }
        IList<IAutofunctionDefinition> AutofunctionsDefinitions { get; }
        IList<ISelectedTileList> AutofunctionSelectedTilesLists { get; }
        IList<IQuadDefinition> Quads { get; }
        bool DriftCorrected { get; }
        bool LongTermDriftCorrection { get; }
        int AcquisitionType { get; }
        int LineIntegration { get; }
        int ScanInterlacing { get; }
        BeamType BeamType { get; }
        IVsAcquisitionParameters VsAcquisitionParameters { get; }
        JobType CurrentJobType { get; }
        ScanResolution ScanResolution { get; }
        Time DwellTime { get; }
        Length Hfw { get; }
        bool IsSelectedForAcquisition { get; set; }
        IReducedAreaParameters ReducedAreaParameters { get; }
        IFocusSettings FocusSettings { get; }
        IProcessingParameters ProcessingParameters { get; }
        bool IsUsedInDebrisAnalysis { get; }
        IEarlyTerminationParameters EarlyTerminationParameters { get; }
        double HfwCorrectionMultiplier { get; set; }
        double ScanRotationCorrectionOffset { get; set; }
    }

    public interface IReducedAreaParameters
    {
        System.Windows.Rect? ToRect();
    }

    public interface IProcessingParameters
    {
        IDictionary<int, IProcessingPlaneInfo> PlaneInfos { get; }
    }

    public interface IProcessingPlaneInfo
    {
        int PlaneIndex { get; }
        bool IsBoundToNext { get; }
    }

    public interface ISemTilelayerAcquisitionJobParameters
    {
        Guid TileLayerGuid { get; }
        bool IsAcquired { get; set; }
        bool CanBeStarted { get; }
        string ErrorMessage { get; }
        bool IsScheduled { get; }
    }

    public interface ISemJobParameters : IJob { }

    public interface ISemParametersSynchronizer
    {
        void NotifyStateToUI(SemPluginState state);
        void RefreshChannels(Guid tileLayerGuid);
        void RefreshHTMLOfflineData();
        void OnJobStarted();
        void OnJobEnded();
        void OnSBFIJobStarting();
        void OnSBFIJobStopped(bool stoppedByUser);
        void LockSlicerControls();
        void UnlockSlicerControls();
        void UpdateCurrentSliceInSBFIJob(int currentSlice);
        void UpdateCutIndex();
        int GetNumberOfPlannedCutsInSBFIJob();
        bool GetCheckSurfaceAfterCut();
        double GetActualCuttingVelocity();
        BriefAlignmentTriggerSettings GetBriefAlignmentTriggerSettings();
        void NotifyUserJobStoppedDueToRegistrationIssues(int failedRegistrationsInRow);
        Task NotifyUserAboutRegistrationIssues(Task taskShowingWarning);
        void NotifyNavcamImageAcquired(string imagePath);
        void NotifyMapsCoreTileAcquiringStarted(Guid tilesetGuid, Pair<int> tileIndex);
        void NotifyMapsCoreTileAcquiringFinished(Guid tilesetGuid, Pair<int> tileIndex);
        void StoreDriftCorrection(Guid tileLayerGuid, BeamShiftXYCorrection longTermCorrection, BeamShiftXYCorrection lastCorrection, Pair<int> tileIndex = null);
        void UpdateEnergySettings(Guid tileLayerGuid, int energyIndex, AbsoluteOpticalSettings settings, Dictionary<AutoFunctionInfo, AutofunctionResult> autofunctionResults, bool onlySelected);
        void SendPreviewImageToMaps(Guid tilesetGuid, Position stagePosition, double hfw, string imagePath);
        FovRectangle SendSnapshotToMaps(string imagePath, BeamType beamType, Position stagePosition, double hfw, double scanRotationDeg, double beamHighVoltage);
        void SendImageToMapsAndSetVizualizationPlane(Guid tilesetGuid, string imagePath, Pair<int> tileIndex, int plane, int channelIndex, int cutIndex, double depth,
            int energyIndex, int numberOfEnergies, Rectangle subRectangle, bool setVisualizationPlane, double focusPlane);
    }

    public interface ISemSettingsService
    {
        ISemAppSettings Settings { get; }
    }

    public interface ISemAppSettings
    {
        ISemStabilizationSettings Stabilization { get; }
        IImageAnalysisSettings ImageAnalysis { get; }
        IDebrisAnalysisSettings DebrisAnalysis { get; }
        ISemProcessingSettings Processing { get; }
        ISemSlicerSettings Slicer { get; }
        ISemInstrumentSettings Instrument { get; }
        bool AFLib_SaveDiagnosticsImages { get; }
    }

    public interface ISemStabilizationSettings
    {
        bool SaveTestingImages { get; }
        bool StabilizeToSem { get; }
        int MaxNumberOfBadlyRegisteredInRow { get; }
        bool StopAfterFailedRegistration { get; }
    }

    public interface ISemProcessingSettings
    {
        bool CreateThumbnails { get; }
        int ThumbnailsWidth { get; }
    }

    public interface ISemSlicerSettings
    {
        double SampleBackStep_nm { get; }
        int DelayBeforeKnifeStartsCut_ms { get; }
    }

    public interface ISemInstrumentSettings
    {
        bool UnpauseCamWhenSlicerIsMoving { get; }
    }

    public interface ISemTileLayerListService
    {
        event EventHandler<IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters>> JobsScheduledOrErrorChanged;

        IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> SbfiModeTilesetsParameters { get; }
        IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> SbfiModeTilesetsParametersSelectedForAcquisition { get; }

        bool IsTileLayerUsedBySomeOtherTilelayerThatIsSelectedForAcquisition(ITileLayer tileLayer);
        void MarkAllTileLayerJobForRunInSBFIRound();
        void MarkAllTileLayerJobForAligningInSBFIRound();
        void ResetProgresses();
        ISemTilelayerAcquisitionJobParameters GetNextForAcquisition();
        ISemTilelayerAcquisitionJobParameters GetNextForBriefAligning();
        void AcquisitionFinishedForThisSbfiRound(ISemTilelayerAcquisitionJobParameters jobParameters);
        void AligningFinishedForThisSBFIRound(ISemTilelayerAcquisitionJobParameters jobParameters);
    }

    public interface ISemTileLayerManager
    {
        event EventHandler AcquisitionConditionChanged;

        bool CanBeAcquired(ITileLayer tileLayer, out string errorMessage);
        Task<DataSize> EstimateDataSizeAsync(ITileLayer tileLayer, CancellationToken cancellationToken);
        Task EstimateTimeNeededAsync(ITileLayer tileLayer);
    }

    public interface IAutofunctionDefinition
    {
        string Name { get; }
        IAutofunctionDescription AutofunctionDescription { get; }
        ISettings Settings { get; }
        bool AlignSelected { get; }
        bool BriefSelected { get; }
        bool LocalSelected { get; }
        bool OnceSelected { get; }
        Guid? SelectedTilesListGuid { get; }
    }

    public interface IAutofunctionDescription
    {
        string Name { get; }
    }

    public interface ISelectedTileList
    {
        Guid Guid { get; }
        IList<TileCoord> SelectedTiles { get; }
    }

    public interface IDebrisAnalysisSettings
    {
        double Threshold1 { get; }
        double Threshold2 { get; }
        double ImagesAreSameThreshold { get; }
        int DebrisDecisionStrategy { get; }
        double SignificantDebrisSizeInProcent { get; }
        int LastClearImageUsableForNextNCuts { get; }
        int NumberOfTriesToGetRidOfDebris { get; }
        int NumberOfKnifeMovesToRemoveDebris { get; }
        double KnifeAfterCutMinusOffsetInMM { get; }
        double KnifeBeforeCutPlusOffsetInMM { get; }
        IList<double> FeedDownByNM_plusDirection { get; }
        IList<double> FeedDownByNM_minusDirection { get; }
        double MinPixelSize_NMPX { get; }
        double MaxPixelSize_NMPX { get; }
    }

    public interface IImageAnalysisSettings
    {
        bool DoLateralDisplacementAnalysis { get; }
        double LD_threshold { get; }
        int LD_spacialKernelRadius { get; }
        double LD_spacialFilterWidth { get; }
        double LD_rangeFilterWidth { get; }
        bool LD_simulation { get; }
        double LD_MaxHFV_um { get; }
        int LD_NumberOfTries { get; }
    }

    public interface ITerminatableJob
    {
        TimeSpan PassedRunTime { get; }
        double EstimatedTimeForSingleTile { get; }
        Pair<int> CurrentTileCoord { get; }
        List<System.Windows.Point> Tiles { get; }
        bool IsInitialRun { get; }
    }

    public interface IFocusSettings
    {
        FocusStrategy CurrentFocusStrategy { get; }
        bool UseFocalPlane { get; }
        Length FixedFocusValue { get; }
        IFocusInterpolationData FocusInterpolationData { get; }
        Position FixedFocusPosition { get; }
        IFocusStackingData FocusStackingData { get; }
        bool FocalPlaneAvailable { get; }
    }

    public interface IFocusInterpolationData
    {
        bool AreValid { get; }
        Position? StageLocation1 { get; }
        Position? StageLocation2 { get; }
        Position? StageLocation3 { get; }
        double WorkingDistance1 { get; }
        double WorkingDistance2 { get; }
        double WorkingDistance3 { get; }
    }

    public interface IFocusStackingData
    {
        bool IsFocusStackEnabled { get; }
        bool IsFocusStrategyOrAutoFocusSelected { get; }
        Length TopFocusPlane { get; }
        Length BottomFocusPlane { get; }
        Length TotalStackDepth { get; }
        int NumberOfPlanes { get; }
    }

    public enum FocusStrategy
    {
        None,
        Fixed,
        Interpolated,
    }

    public interface IMapsInteroperability
    {
        IConfigurationProvider ConfigurationProvider { get; }
        IDialogService DialogService { get; }
        IJobDirector JobDirector { get; }
    }

    public interface ITimeEstimator
    {
        double EnergySwitchTime { get; }

        double EstimateSingleStabilizationTime(Guid tileLayerGuid);
        double EstimateSingleCutTilesetAcquisitionTime(Guid tileLayerGuid, bool includeAligning);
        double EstimateLocalAligningTime(Guid tileLayerGuid);
        double EstimateSingleTileAcquisitionTime(Guid tileLayerGuid);
        double EstimateTotalTilesetAcquisitionTime(Guid tileLayerGuid);
        double EstimateAligningTime(IEnumerable<IAutofunctionDefinition> autofunctions);
        double EstimateCuttingTime();
        double EstimateDebrisDetection();
        double EstimateDebrisRemoval();
    }

    public interface ISurfaceAnalysisAreaParameters
    {
        double PixelSize_NM { get; }
        int LineIntegration { get; }
        int ScanInterlacing { get; }
        bool DriftCorrected { get; }
        int FrameCount { get; }
        double DwellTime { get; }
        int BitDepth { get; }
        ISemMeaEnergyLevelSettingParameters EnergySettings { get; }
        double? HighVoltage { get; }
        double? BeamCurrent { get; }
        Pair<double> LongTermDriftCorrection { get; }
    }

    public interface IVsAcquisitionParameters
    {
        bool UseCustomBeamCurrent { get; }
        bool UseBeamMode { get; }
        BeamMode? BeamMode { get; }
        IList<IQuadDefinition> Quads { get; }
        IQuadDefinition ReferenceQuad { get; }
        bool DriftCorrected { get; }
        int AcquireEveryNthCut { get; }
        Pair<double> LongTermDriftCorrection { get; }
        Pair<double> LastOverviewCorrection { get; }
        IDictionary<Pair<int>, Pair<double>> LastCorrections { get; }
    }

    public interface IQuadDefinition
    {
        int QuadIndex { get; }
        DetectorType? Detector { get; }
        bool Enabled { get; }
    }

    public interface ISemMeaSettingsCheckable
    {
        bool IsCustom { get; }
        Guid ReferencedTileLayerGuid { get; }
        bool ApplyAlignments { get; }
        int NumberOfEnergyLevels { get; }
        int ReferenceEnergyIndex { get; }
        IReadOnlyList<ISemMeaEnergyLevel> EnergyLevels { get; }
        int NumberOfUsedEnergyLevels { get; }
        int UsedEnergiesReferenceEnergyIndex { get; }
        IReadOnlyList<ISemMeaEnergyLevel> UsedEnergyLevels { get; }
        ISemMeaEnergyLevel ReferenceEnergyLevel { get; }
        int ReferenceNumberOfFrames { get; }
    }

    public interface ISemMeaEnergyLevel
    {
        Voltage? BeamHighVoltage { get; }
        Current BeamCurrent { get; }
        Length? Depth { get; }
        int NumberOfFrames { get; }
        ISemMeaEnergyLevelSettingParameters SemMeaEnergyLevelOptics { get; }
    }

    public interface ISemMeaEnergyLevelSettingParameters
    {
        Pair<double> PositionShift { get; }
        Pair<double> SourceTilt { get; }
        double? Gain { get; }
        double? Offset { get; }
        double? WorkingDistance { get; }
        Pair<double> LensAlignment { get; }
        Pair<double> StigmatorCenteringX { get; }
        Pair<double> StigmatorCenteringY { get; }
        Pair<double> Stigmator { get; }

    }

    public interface IPositionAlignmentSettings
    {
        ScanResolution Resolution { get; }
        double DwellTime { get; }
        int NumberOfFrames { get; }
        int ImagesToTryRegisterBackwards { get; }
        BeamShiftXYCorrection InitialCorrection { get; }
        bool UseOnlyReferenceEnergyForStabilization { get; }
    }

    public interface ISemJobEngineAdapter { }

    public interface IAutofunction
    {
        ISettings Settings { get; }

        AutofunctionResult Start(int referenceQuad, IList<int> selectedQuads, BeamType beamType, bool runsOnTileset);
        void Abort();
    }

    public class StagePositionChangedEventArgs : EventArgs
    {
        public StagePositionChangedEventArgs(Position newPosition)
        {
            NewPosition = newPosition;
        }

        public Position NewPosition { get; }
    }

    public class SamplePlaneChangedEventArgs : EventArgs
    {
        public SamplePlaneChangedEventArgs(bool isSet, Angle sampleTilt)
        {
            IsSet = isSet;
            SampleTilt = sampleTilt;
        }

        public bool IsSet { get; }
        public Angle SampleTilt { get; }
    }

    public class ChamberPumpingStateHolder { }

    public class Pair<T> : IEquatable<Pair<T>>
    {
        public Pair(T x, T y)
        {
            X = x;
            Y = y;
        }

        public Pair(Pair<T> other)
        {
            X = other.X;
            Y = other.Y;
        }

        public T X { get; set; }
        public T Y { get; set; }

        public Pair<T> Clone()
        {
            return new Pair<T>(this);
        }

        public bool Equals(Pair<T> other)
        {
            return other != null
                && EqualityComparer<T>.Default.Equals(X, other.X)
                && EqualityComparer<T>.Default.Equals(Y, other.Y);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Pair<T>);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (EqualityComparer<T>.Default.GetHashCode(X) * 397) ^ EqualityComparer<T>.Default.GetHashCode(Y);
            }
        }

        public override string ToString()
        {
            return $"[{X}, {Y}]";
        }

        public static Pair<T> operator +(Pair<T> a, Pair<T> b)
        {
            return new Pair<T>(FromDouble(ToDouble(a.X) + ToDouble(b.X)), FromDouble(ToDouble(a.Y) + ToDouble(b.Y)));
        }

        public static Pair<T> operator -(Pair<T> a, Pair<T> b)
        {
            return new Pair<T>(FromDouble(ToDouble(a.X) - ToDouble(b.X)), FromDouble(ToDouble(a.Y) - ToDouble(b.Y)));
        }

        public static Pair<T> operator *(Pair<T> a, double factor)
        {
            return new Pair<T>(FromDouble(ToDouble(a.X) * factor), FromDouble(ToDouble(a.Y) * factor));
        }

        private static double ToDouble(T value)
        {
            return Convert.ToDouble(value);
        }

        private static T FromDouble(double value)
        {
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }

    public static class Pair
    {
        public static Pair<T> Create<T>(T x, T y)
        {
            return new Pair<T>(x, y);
        }
    }

    public static class AutofunctionsHelper
    {
        public static readonly AutoFunctionInfo sourceTiltInfo = new AutoFunctionInfo("Source Tilt", "SourceTilt", 1);
        public static readonly AutoFunctionInfo sourceTiltMapsInfo = new AutoFunctionInfo("Source Tilt (Maps)", "SourceTiltMaps", 2);
        public static readonly AutoFunctionInfo contrastBrightnessInfo = new AutoFunctionInfo("Contrast & Brightness", "ContrastBrightness", 3);
        public static readonly AutoFunctionInfo focusInfo = new AutoFunctionInfo("Focus", "Focus", 4);
        public static readonly AutoFunctionInfo focusMapsInfo = new AutoFunctionInfo("Focus (Maps)", "FocusMaps", 5);
        public static readonly AutoFunctionInfo lensAlignmentInfo = new AutoFunctionInfo("Lens Alignment", "LensAlignment", 6);
        public static readonly AutoFunctionInfo focusAfterLensAlignmentInfo = new AutoFunctionInfo("Focus after Lens Alignment", "FocusAfterLensAlignment", 7);
        public static readonly AutoFunctionInfo focusAfterLensAlignmentMapsInfo = new AutoFunctionInfo("Focus after Lens Alignment (Maps)", "FocusAfterLensAlignmentMaps", 8);
        public static readonly AutoFunctionInfo stigmatorCenteringInfo = new AutoFunctionInfo("Stigmator Centering", "StigmatorCentering", 9);
        public static readonly AutoFunctionInfo stigmatorCenteringMapsInfo = new AutoFunctionInfo("Stigmator Centering (Maps)", "StigmatorCenteringMaps", 10);
        public static readonly AutoFunctionInfo stigmatorInfo = new AutoFunctionInfo("Stigmator", "Stigmator", 11);
        public static readonly AutoFunctionInfo focusAfterStigmatorInfo = new AutoFunctionInfo("Focus after Stigmator", "FocusAfterStigmator", 12);
        public static readonly AutoFunctionInfo focusAfterStigmatorMapsInfo = new AutoFunctionInfo("Focus after Stigmator (Maps)", "FocusAfterStigmatorMaps", 13);
        public static readonly AutoFunctionInfo roughPositionAlignmentInfo = new AutoFunctionInfo("Rough Position Alignment", "PositionAlignment", 14);
        public static readonly AutoFunctionInfo finalContrastBrightnessInfo = new AutoFunctionInfo("Final Contrast & Brightness", "FinalContrastBrightness", 15);
        public static readonly AutoFunctionInfo finalFocusInfo = new AutoFunctionInfo("Final Focus", "FinalFocus", 16);
        public static readonly AutoFunctionInfo finalFocusMapsInfo = new AutoFunctionInfo("Final Focus (Maps)", "FinalFocusMaps", 17);
        public static readonly AutoFunctionInfo finePositionAlignmentInfo = new AutoFunctionInfo("Fine Position Alignment", "PositionAlignment", 18);
        public static readonly AutoFunctionInfo positionAlignmentInfo = new AutoFunctionInfo("Position Alignment", "PositionAlignment", 19);
    }

    public enum SemPluginState
    {
        Idle,
        Initialization,
        Acquiring,
    }

    public static class PluginGuidHolder
    {
        public static Guid Guid { get; set; } = new Guid("5C2E2A63-9B0D-4A57-8E3C-6B1F0D2A7E41");
    }

    public class BriefAlignmentTriggerSettings
    {
        public bool DoBriefAlignmentsAfterSeveralSlices { get; set; }
        public int NumberOfCutsToDoBriefAlignments { get; set; }
        public bool DoBriefAlignmentsAfterSeveralMinutes { get; set; }
        public int NumberOfMinutesToDoBriefAlignments { get; set; }
    }
}
