// Stand-in for the maker's libraries: Rendario.Common.Quantities
using System;
using System.Globalization;

namespace Rendario.Common.Quantities
{
    // Values are kept in SI base units: Length in meters, Angle in radians, Time in seconds.
    public struct Length
    {
        public Length(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public double RawValue => Meters;

        public static Length operator +(Length a, Length b)
        {
            return new Length(a.Meters + b.Meters);
        }

        public static Length operator /(Length a, double divisor)
        {
            return new Length(a.Meters / divisor);
        }

        public static explicit operator double(Length length)
        {
            return length.Meters;
        }

        public override string ToString()
        {
            return Meters.ToString("G6", CultureInfo.InvariantCulture) + " m";
        }
    }

    // The constructor takes radians (src builds positions from degrees * PI / 180).
    public struct Angle
    {
        public Angle(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }

        public double Degrees => Radians * 180.0 / Math.PI;

        public double GetValue(AngleUnit unit)
        {
            return unit == AngleUnit.Degrees ? Degrees : Radians;
        }

        public override string ToString()
        {
            return Degrees.ToString("G6", CultureInfo.InvariantCulture) + " deg";
        }
    }

    public class Time : Quantity
    {
        public Time(double seconds)
            : base(seconds)
        {
        }

        public override string ToString()
        {
            return Value.ToString("G6", CultureInfo.InvariantCulture) + " s";
        }
    }

    public class Quantity
    {
        public Quantity(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public double RawValue => Value;
    }

    public enum AngleUnit
    {
        Radians,
        Degrees
    }

    public struct Voltage
    {
        public Voltage(double volts)
        {
            RawValue = volts;
        }

        public double RawValue { get; }

        public override string ToString()
        {
            return RawValue.ToString("G6", CultureInfo.InvariantCulture) + " V";
        }
    }

    public struct Current
    {
        public Current(double amperes)
        {
            RawValue = amperes;
        }

        public double RawValue { get; }

        public override string ToString()
        {
            return RawValue.ToString("G6", CultureInfo.InvariantCulture) + " A";
        }
    }
}
