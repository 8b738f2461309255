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

    public class FovRectangle { }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data) { Data = data; }
        public T Data { get; }
    }
}
