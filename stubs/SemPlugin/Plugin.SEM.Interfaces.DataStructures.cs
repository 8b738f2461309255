// Stand-in for the host SEM plug-in: Plugin.SEM.Interfaces.DataStructures
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;

using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Plugin.SEM.Interfaces.DataStructures
{
    public class OpticalSettings : ICloneable
    {
        public Pair<double> SourceTilt { get; set; }
        public double? Contrast { get; set; }
        public double? Brightness { get; set; }
        public double? WD { get; set; }
        public Pair<double> LensAlign { get; set; }
        public Pair<double> StigmatorCenteringX { get; set; }
        public Pair<double> StigmatorCenteringY { get; set; }
        public Pair<double> Stigmator { get; set; }
        public BeamShiftXYCorrection ImageShift { get; set; }

        public object Clone()
        {
            var copy = (OpticalSettings)MemberwiseClone();
            copy.SourceTilt = SourceTilt?.Clone();
            copy.LensAlign = LensAlign?.Clone();
            copy.StigmatorCenteringX = StigmatorCenteringX?.Clone();
            copy.StigmatorCenteringY = StigmatorCenteringY?.Clone();
            copy.Stigmator = Stigmator?.Clone();
            copy.ImageShift = ImageShift == null ? null : new BeamShiftXYCorrection(ImageShift);
            return copy;
        }

        public string MakeInfo()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "SourceTilt={0} Contrast={1} Brightness={2} WD={3} LensAlign={4} StigmatorCenteringX={5} StigmatorCenteringY={6} Stigmator={7} ImageShift={8}",
                (SourceTilt?.ToString() ?? "-"), Format(Contrast), Format(Brightness), Format(WD),
                (LensAlign?.ToString() ?? "-"), (StigmatorCenteringX?.ToString() ?? "-"),
                (StigmatorCenteringY?.ToString() ?? "-"), (Stigmator?.ToString() ?? "-"),
                ImageShift?.ToString() ?? "-");
        }

        public string MakeCSVHeader()
        {
            return string.Join(";", new[]
            {
                "SourceTiltX", "SourceTiltY", "Contrast", "Brightness", "WD", "LensAlignX", "LensAlignY",
                "StigmatorCenteringXX", "StigmatorCenteringXY", "StigmatorCenteringYX", "StigmatorCenteringYY",
                "StigmatorX", "StigmatorY", "ImageShiftX", "ImageShiftY"
            });
        }

        public string MakeCSVRecord()
        {
            return string.Join(";", new[]
            {
                PairX(SourceTilt), PairY(SourceTilt), Format(Contrast), Format(Brightness), Format(WD),
                PairX(LensAlign), PairY(LensAlign),
                PairX(StigmatorCenteringX), PairY(StigmatorCenteringX),
                PairX(StigmatorCenteringY), PairY(StigmatorCenteringY),
                PairX(Stigmator), PairY(Stigmator),
                Format(ImageShift?.DeltaX), Format(ImageShift?.DeltaY)
            });
        }

        private static string PairX(Pair<double> pair)
        {
            return pair == null ? "" : Format(pair.X);
        }

        private static string PairY(Pair<double> pair)
        {
            return pair == null ? "" : Format(pair.Y);
        }

        private static string Format(double? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? "";
        }
    }

    public class AbsoluteOpticalSettings : OpticalSettings { }

    public class RelativeOpticalSettings : OpticalSettings { }

    public class AqSetting
    {
        public double HFV { get; set; }
        public double VFV { get; set; }
        public Pair<int> Resolution { get; set; }
        public double DwellTime { get; set; } = 1e-6;
        public int BitDepth { get; set; } = 8;
        public Rect? ReducedArea { get; set; }
        public int LineIntegration { get; set; } = 1;
        public int ScanInterlacing { get; set; } = 1;
        public bool DriftCorrected { get; set; }
        public int[] NumberOfFrames { get; set; } = { 1 };
        public bool UseNumberOfFrames { get; set; }
        public int ReferenceNumberOfFrames { get; set; } = 1;

        public static AqSetting CreateAndFillMissing(double hfv, double vfv, int resolutionX, int resolutionY, int numberOfEnergies)
        {
            var setting = new AqSetting
            {
                HFV = hfv,
                VFV = vfv,
                Resolution = Pair.Create(resolutionX, resolutionY),
                NumberOfFrames = Enumerable.Repeat(1, Math.Max(1, numberOfEnergies)).ToArray()
            };
            setting.FillMissingParametersSmartly();
            return setting;
        }

        public void FillMissingParametersSmartly()
        {
            int resolutionX = Resolution == null ? 0 : Resolution.X;
            int resolutionY = Resolution == null ? 0 : Resolution.Y;

            if (resolutionX <= 0 && resolutionY <= 0)
            {
                resolutionX = 1024;
            }

            if (HFV > 0 && VFV <= 0)
            {
                VFV = resolutionX > 0 && resolutionY > 0 ? HFV * resolutionY / resolutionX : HFV;
            }
            else if (VFV > 0 && HFV <= 0)
            {
                HFV = resolutionX > 0 && resolutionY > 0 ? VFV * resolutionX / resolutionY : VFV;
            }

            double aspect = HFV > 0 && VFV > 0 ? VFV / HFV : 1.0;
            if (resolutionY <= 0)
            {
                resolutionY = Math.Max(1, (int)Math.Round(resolutionX * aspect));
            }
            else if (resolutionX <= 0)
            {
                resolutionX = Math.Max(1, (int)Math.Round(resolutionY / aspect));
            }

            Resolution = Pair.Create(resolutionX, resolutionY);

            if (DwellTime <= 0) DwellTime = 1e-6;
            if (BitDepth <= 0) BitDepth = 8;
            if (LineIntegration <= 0) LineIntegration = 1;
            if (ScanInterlacing <= 0) ScanInterlacing = 1;
            if (NumberOfFrames == null || NumberOfFrames.Length == 0) NumberOfFrames = new[] { 1 };
            if (ReferenceNumberOfFrames <= 0) ReferenceNumberOfFrames = 1;
        }

        public AqSetting MakeCopy()
        {
            var copy = (AqSetting)MemberwiseClone();
            copy.Resolution = Resolution?.Clone();
            copy.NumberOfFrames = (int[])NumberOfFrames?.Clone();
            return copy;
        }

        public string Info()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "HFV={0} VFV={1} Resolution={2} DwellTime={3} BitDepth={4} LineIntegration={5} ScanInterlacing={6} Frames=[{7}]",
                HFV, VFV, (Resolution?.ToString() ?? "-"), DwellTime, BitDepth, LineIntegration, ScanInterlacing,
                string.Join(",", NumberOfFrames ?? new int[0]));
        }
    }

    public class AcquisitionPosition
    {
        public AcquisitionPosition()
        {
        }

        public AcquisitionPosition(double x, double y, double scanRotation_Deg)
        {
            X = x;
            Y = y;
            ScanRotation_Deg = scanRotation_Deg;
        }

        public AcquisitionPosition(double x, double y, double? z, double? r_Deg, double? at_Deg, double? bt_Deg, double scanRotation_Deg)
        {
            X = x;
            Y = y;
            Z = z;
            R_Deg = r_Deg;
            AT_Deg = at_Deg;
            BT_Deg = bt_Deg;
            ScanRotation_Deg = scanRotation_Deg;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double? Z { get; set; }
        public double? R_Deg { get; set; }
        public double? AT_Deg { get; set; }
        public double? BT_Deg { get; set; }
        public double ScanRotation_Deg { get; set; }

        public static AcquisitionPosition Clone(AcquisitionPosition source)
        {
            if (source == null) return null;
            return new AcquisitionPosition(source.X, source.Y, source.Z, source.R_Deg, source.AT_Deg, source.BT_Deg, source.ScanRotation_Deg);
        }

        public Position ToBasePosition()
        {
            return new Position(X, Y, Z, ToRadians(R_Deg), ToRadians(AT_Deg), ToRadians(BT_Deg));
        }

        public static AcquisitionPosition operator *(AcquisitionPosition position, double factor)
        {
            if (position == null) return null;
            return new AcquisitionPosition(position.X * factor, position.Y * factor, position.Z * factor,
                position.R_Deg, position.AT_Deg, position.BT_Deg, position.ScanRotation_Deg);
        }

        public static explicit operator Pair<double>(AcquisitionPosition position)
        {
            return position == null ? null : Pair.Create(position.X, position.Y);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "X={0} Y={1} Z={2} R={3} AT={4} BT={5} ScanRot={6}",
                X, Y, Z, R_Deg, AT_Deg, BT_Deg, ScanRotation_Deg);
        }

        private static double? ToRadians(double? degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }

    public class BeamShiftXYCorrection
    {
        public BeamShiftXYCorrection(double deltaX, double deltaY)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
        }

        public BeamShiftXYCorrection(Pair<double> shift)
        {
            if (shift != null)
            {
                DeltaX = shift.X;
                DeltaY = shift.Y;
            }
        }

        public BeamShiftXYCorrection(BeamShiftXYCorrection source)
        {
            if (source != null)
            {
                DeltaX = source.DeltaX;
                DeltaY = source.DeltaY;
            }
        }

        public double DeltaX { get; set; }
        public double DeltaY { get; set; }

        public static BeamShiftXYCorrection operator +(BeamShiftXYCorrection a, BeamShiftXYCorrection b)
        {
            if (a == null && b == null) return null;
            if (a == null) return new BeamShiftXYCorrection(b);
            if (b == null) return new BeamShiftXYCorrection(a);
            return new BeamShiftXYCorrection(a.DeltaX + b.DeltaX, a.DeltaY + b.DeltaY);
        }

        public static BeamShiftXYCorrection operator -(BeamShiftXYCorrection a, BeamShiftXYCorrection b)
        {
            if (a == null && b == null) return null;
            if (a == null) return new BeamShiftXYCorrection(-b.DeltaX, -b.DeltaY);
            if (b == null) return new BeamShiftXYCorrection(a);
            return new BeamShiftXYCorrection(a.DeltaX - b.DeltaX, a.DeltaY - b.DeltaY);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0}; {1}]", DeltaX, DeltaY);
        }
    }

    public class StageXYCorrection
    {
        public StageXYCorrection(Pair<double> shift)
        {
            if (shift != null)
            {
                DeltaX = shift.X;
                DeltaY = shift.Y;
            }
        }

        public double DeltaX { get; set; }
        public double DeltaY { get; set; }

        public BeamShiftXYCorrection ToBeamShift(double scanRotation_Deg)
        {
            double angle = scanRotation_Deg * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            return new BeamShiftXYCorrection(cos * DeltaX + sin * DeltaY, -sin * DeltaX + cos * DeltaY);
        }
    }

    public class DoublePair
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class StageXYPosition
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class PlaneInfo
    {
        public Guid TilesetGuid { get; set; }
        public int CutIndex { get; set; }
        public EnergyInfo EnergyInfo { get; set; } = new EnergyInfo();
    }

    public class TileInfo : PlaneInfo
    {
        public Pair<int> TileIndex { get; set; }

        public void CopyFrom(TileInfo source)
        {
            if (source == null) return;
            TilesetGuid = source.TilesetGuid;
            CutIndex = source.CutIndex;
            TileIndex = source.TileIndex;
            EnergyInfo = source.EnergyInfo == null
                ? null
                : new EnergyInfo { Depth = source.EnergyInfo.Depth, EnergyIndex = source.EnergyInfo.EnergyIndex };
        }
    }

    public class EnergyInfo
    {
        public double? Depth { get; set; }
        public int EnergyIndex { get; set; }
    }

    public class OtherSettings
    {
        public double? BeamCurrent { get; set; }
        public BeamType BeamType { get; set; }
        public BeamMode? OpticalUsecase { get; set; }
        public ReadOnlyCollection<Quad> Quads { get; set; } = new ReadOnlyCollection<Quad>(new List<Quad>());
        public Quad ReferenceQuad { get; set; } = new Quad(0, null);
    }

    public class Quad
    {
        public Quad(int index, DetectorType? detector)
        {
            Index = index;
            Detector = detector;
        }

        public int Index { get; set; }
        public DetectorType? Detector { get; set; }
    }

    public class AutoFunctionInfo
    {
        public AutoFunctionInfo()
        {
        }

        public AutoFunctionInfo(string displayName, string className, int order)
        {
            DisplayName = displayName;
            ClassName = className;
            Order = order;
        }

        public string DisplayName { get; set; }
        public string ClassName { get; set; }
        public int Order { get; set; }
    }

    public enum AutofunctionResult
    {
        OKd,
        OKd_OutsideLimitsOrInconsistent,
        fail
    }

    public struct TileCoord
    {
        public int Column { get; set; }
        public int Row { get; set; }
    }
}
