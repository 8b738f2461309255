// Stand-in for the microscope (SAL): Rendario.Applications.SAL
using System;
using System.Collections.Generic;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Scanning;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    public struct ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>The navigation camera, and the electron detectors a quad can name in the project file (secondary, backscattered).</summary>
    public enum DetectorType
    {
        NavCam,
        SE,
        BSE,
    }

    public class ParameterMismatchException : Exception
    {
        public ParameterMismatchException()
        {
        }

        public ParameterMismatchException(string message)
            : base(message)
        {
        }
    }

    public enum PositioningCoordinateSystem
    {
        StageZAbsolute,
    }

    public class Position
    {
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }
        public Angle? R { get; set; }

        public global::Rendario.Applications.Perseus.Base.Types.Position ToBaseType()
        {
            return new global::Rendario.Applications.Perseus.Base.Types.Position(X ?? 0, Y ?? 0, Z, R?.Radians);
        }
    }

    public interface ISalMicroscope
    {
        IImaging Imaging { get; }
        IBeams Beams { get; }
        IPositioning Positioning { get; }
    }

    public interface IBeams
    {
        ICollection<BeamType> AvailableBeams { get; }
        IBeam this[BeamType beamType] { get; }
    }

    public interface IBeam
    {
        IScanning Scanning { get; }
    }

    public interface IPositioning
    {
        Position GetPosition(PositioningCoordinateSystem coordinateSystem);
    }
}
