// Stand-in for the host SEM plug-in: the microscope manager and its parts (Plugin.SEM.Interfaces)
using System;
using System.Collections.Generic;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Scanning;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Plugin.SEM.Interfaces
{
    public interface ISemMicroscopeManager
    {
        ISemStage Stage { get; }
        ISemImaging Imaging { get; }
        ISemAcquisition Acquisition { get; }
        ISlicer Slicer { get; }
        ISemVacuumChamber VacuumChamber { get; }
        ISalMicroscope SalMicroscope { get; }

        bool IsConnected { get; }
        event EventHandler IsConnectedChanged;

        BeamType CurrentBeamType { get; }
        bool InfraredBeamAvailable { get; }
        double Hfw { get; }
        double ScanRotationAngle { get; }
        IDisposable CurrentScanRotationCalibrationOffset { get; }

        bool IsBeamOn(BeamType beamType);
        void TurnBeam(BeamType beamType, bool on);

        double GetBeamHighVoltage(BeamType beamType);
        void SetBeamHighVoltage(BeamType beamType, double highVoltage);

        double GetHfw(BeamType beamType);
        void SetHfw(BeamType beamType, Length hfw, bool restoreReducedArea = true);
        void SetHfw(BeamType beamType, double hfw, bool restoreReducedArea = true);
        ValueRange GetHfwLimits(BeamType beamType);
        double GetHfwCorrectionMultiplier(BeamType beamType);

        double GetWorkingDistance(BeamType beamType);
        void SetWorkingDistance(BeamType beamType, Length workingDistance, bool waitForCompletion);

        double GetScanRotationDeg(BeamType beamType);
        void SetScanRotationDeg(BeamType beamType, double scanRotationDeg);
        double GetScanRotationCalibrationOffset(BeamType beamType);

        // The column's optical settings as a whole (working distance, contrast and brightness of the quad's
        // detector, stigmator, stigmator centering, lens alignment, source tilt; image shift = current beam shift).
        AbsoluteOpticalSettings ReadOpticalSettings(BeamType beamType, int quadIndex);
        // Sets every value that is not null; the image shift is left alone (beam shift is set through the stage).
        void ApplyOpticalSettings(OpticalSettings opticalSettings, BeamType beamType, int quadIndex);
    }

    public interface ISemStage
    {
        Position CurrentStagePosition { get; }
        Position CurrentMechanicalPosition { get; }
        event EventHandler<StagePositionChangedEventArgs> CurrentMechanicalPositionChanged;

        bool IsSamplePlaneSet { get; }
        Angle SamplePlaneTilt { get; }
        event EventHandler<SamplePlaneChangedEventArgs> SamplePlaneChanged;

        bool UseAutoZeroBeamShift { get; set; }

        Position GetCurrentStagePosition(SemPositionParameters parameters);
        void MoveTo(Position position, SemPositionParameters parameters);
        void EnsureSightPosition(BeamType beamType);

        Pair<double> GetBeamShift(BeamType beamType);
        void SetBeamShift(BeamType beamType, Pair<double> beamShift);
        // Range of each beam shift coordinate (meters); a larger shift is cut to the range.
        ValueRange GetBeamShiftLimits(BeamType beamType);

        void ClearBeamPositionCorrection();
        void ClearMechanicalPositionCorrection();
        void ClearUIPositionCorrections();
    }

    public interface ISemImaging
    {
        void CreateSettings(AqSetting acqSetting, BeamType beamType, int pmtIndex, out AqSetting outAqSettings, out ImageGrabSettings outGrabSettings);
        void SetBasicSettingsOfTilesetToMicroscope(OtherSettings otherSettings, int quadIndex);

        void SetDetector(BeamType beamType, int quadIndex, DetectorType? detector);
        void SetDetector(BeamType beamType, int quadIndex, string detector);
        void AttachDetector(BeamType beamType, DetectorType detector, int quadIndex);
        bool ProperStateForNavCam();

        AdornedImage GrabImage(BeamType beamType, AqSetting settings, int energyIndex, int quadIndex, double? scanRotationDeg = null);
        AdornedImage GrabImage(BeamType beamType, ImageGrabSettings settings, int quadIndex);
        AdornedImage GrabImageAdvanced(BeamType beamType, AqSetting settings, int energyIndex, int quadIndex, double? scanRotationDeg = null);
        void OnImageSaved(string imagePath);

        bool IsAcquiring(BeamType beamType);
        void StartAcquiring(BeamType beamType, int? quadIndex = null);
        void StopAcquiring(BeamType beamType, int? quadIndex = null);
    }

    public interface ISemAcquisition
    {
        IEnumerable<ScanResolution> GetAvailableResolutions(BeamType beamType, bool refresh);
        ScanMode GetScanningMode(BeamType beamType);
        void SetScanningMode(BeamType beamType, ScanMode scanMode);
    }

    public interface ISemVacuumChamber
    {
        VacuumChamberState State { get; }
        event EventHandler<ChamberPumpingStateHolder> ChamberPumpingStateChanged;
    }

    public enum VacuumChamberState
    {
        Unknown,
        Vented,
        Pumping,
        Pumped,
        Venting,
    }

    public static class VacuumChamberStateExtensions
    {
        public static bool IsPumped(this VacuumChamberState state)
        {
            return state == VacuumChamberState.Pumped;
        }
    }

    public struct ValueRange
    {
        public ValueRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }
    }

    public interface IAcquisitionManager
    {
        void SetSemEnergyLevelOpticalSettings(AbsoluteOpticalSettings opticalSettings, BeamType beamType, int quadIndex);
        AbsoluteOpticalSettings ReadOpticalSettingsFromMicroscope(BeamShiftXYCorrection imageShift, int quadIndex, BeamType beamType);
        bool MoveViewToXY_WithOrWithoutCorrection(AcquisitionPosition position, BeamShiftXYCorrection correction, bool useCorrection, BeamType beamType);
        void ApplyCorrection_BeamShiftOnlyIfPossible(AcquisitionPosition position, BeamShiftXYCorrection currentCorrection, BeamShiftXYCorrection newCorrection, BeamType beamType);
    }

    public interface ISlicer
    {
        event EventHandler<bool> ReadyForSBFIChanged;

        bool IsSlicerReadyForSBFI(ref string errorReason);
        void GetPosition(out double feed, out double knife);
        void GetKnifePositionLimits(ref double left, ref double right);
        void MoveSlicerFeed(double position);
        void MoveSlicerKnife(double position, double? velocity = null);
        void Stop();
    }

    public interface IFocalReferencePlaneService
    {
        Length GetFocus(Position stagePosition, Position referencePosition, Length referenceFocus);
    }

    public class SemPositionParameters
    {
        public SemPositionParameters(bool useCorrection, BeamType? beam = null)
        {
            UseCorrection = useCorrection;
            Beam = beam;
        }

        public bool UseCorrection { get; set; }
        public BeamType? Beam { get; set; }

        public static SemPositionParameters Default => new SemPositionParameters(true);
        public static SemPositionParameters AcquisitionNoCorrection => new SemPositionParameters(false);

        public static SemPositionParameters GetAcquisitionNoCorrection(BeamType beamType)
        {
            return new SemPositionParameters(false, beamType);
        }
    }

    public class Plane
    {
        public Plane(Pair<double> point1, double z1, Pair<double> point2, double z2, Pair<double> point3, double z3, double rotationDeg)
        {
            Point1 = point1;
            Z1 = z1;
            Point2 = point2;
            Z2 = z2;
            Point3 = point3;
            Z3 = z3;
            RotationDeg = rotationDeg;
        }

        public Pair<double> Point1 { get; }
        public double Z1 { get; }
        public Pair<double> Point2 { get; }
        public double Z2 { get; }
        public Pair<double> Point3 { get; }
        public double Z3 { get; }
        public double RotationDeg { get; }

        public double GetZ(Pair<double> point, double rotationRad)
        {
            // The three points were taken at stage rotation RotationDeg: turn the point back into that frame.
            double turn = -(rotationRad - RotationDeg * Math.PI / 180.0);
            double x = point.X * Math.Cos(turn) - point.Y * Math.Sin(turn);
            double y = point.X * Math.Sin(turn) + point.Y * Math.Cos(turn);

            double ax = Point2.X - Point1.X, ay = Point2.Y - Point1.Y, az = Z2 - Z1;
            double bx = Point3.X - Point1.X, by = Point3.Y - Point1.Y, bz = Z3 - Z1;
            double nx = ay * bz - az * by;
            double ny = az * bx - ax * bz;
            double nz = ax * by - ay * bx;
            if (Math.Abs(nz) <= 1e-9 * Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by)))
            {
                // The points are on one line: no plane, take their mean height.
                return (Z1 + Z2 + Z3) / 3;
            }
            return Z1 - (nx * (x - Point1.X) + ny * (y - Point1.Y)) / nz;
        }
    }
}
