// Stand-in for the maker's libraries: Rendario.Common.Quantities (electrical quantities used by the SEM interfaces)
using System.Globalization;

namespace Rendario.Common.Quantities
{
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
