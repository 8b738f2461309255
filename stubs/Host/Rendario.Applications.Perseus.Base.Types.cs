// Stand-in for the host application (Maps / Perseus): base value types.
using System;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Position
    {
        public Position(double x, double y, double? z = null, double? r = null, double? at = null, double? bt = null)
        {
            X = new Length(x);
            Y = new Length(y);
            Z = z.HasValue ? new Length(z.Value) : (Length?)null;
            R = r.HasValue ? new Angle(r.Value) : (Angle?)null;
            AT = at.HasValue ? new Angle(at.Value) : (Angle?)null;
            BT = bt.HasValue ? new Angle(bt.Value) : (Angle?)null;
        }

        public Length? X { get; set; }
        public Length? Y { get; set; }
        public Length? Z { get; set; }
        public Angle? R { get; set; }
        public Angle? AT { get; set; }
        public Angle? BT { get; set; }
    }

    public class DataSize
    {
        public DataSize(long minimum, long expected, long maximum)
        {
            Minimum = minimum;
            Expected = expected;
            Maximum = maximum;
        }

        public long Minimum { get; }
        public long Expected { get; }
        public long Maximum { get; }

        public static DataSize operator +(DataSize a, DataSize b)
        {
            return new DataSize(a.Minimum + b.Minimum, a.Expected + b.Expected, a.Maximum + b.Maximum);
        }
    }

    /// <summary>A field of view on the stage: centre and size in meters, rotation in degrees.</summary>
    public class FovRectangle
    {
        public FovRectangle(double centerX, double centerY, double width, double height, double rotationDeg)
        {
            CenterX = centerX;
            CenterY = centerY;
            Width = width;
            Height = height;
            RotationDeg = rotationDeg;
        }

        public double CenterX { get; }
        public double CenterY { get; }
        public double Width { get; }
        public double Height { get; }
        public double RotationDeg { get; }

        public override string ToString()
        {
            return FormattableString.Invariant($"centre ({CenterX:G6}; {CenterY:G6}) m, {Width:G4} x {Height:G4} m, rotation {RotationDeg:0.##} deg");
        }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data) { Data = data; }
        public T Data { get; }
    }
}
