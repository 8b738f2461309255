// Stand-in for the maker's libraries: Rendario.Common.Quantities (electrical quantities used by the SEM interfaces)
namespace Rendario.Common.Quantities
{
    public struct Voltage
    {
        public Voltage(double volts)
        {
            RawValue = volts;
        }

        public double RawValue { get; }
    }

    public struct Current
    {
        public Current(double amperes)
        {
            RawValue = amperes;
        }

        public double RawValue { get; }
    }
}
