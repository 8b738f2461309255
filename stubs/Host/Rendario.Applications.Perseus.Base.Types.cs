// Stand-in for the host application (Maps / Perseus): base value types.
using System;
using Rendario.Common.Quantities;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Position
    {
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
