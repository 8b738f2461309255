/*
 * Holds one energy level's beam high voltage and depth. Both are nullable and set only by the
 * constructor.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class EnergyLevel
    {
        public EnergyLevel(double? hv, double? depth)
        {
            HV = hv;
            Depth = depth;
        }

        public double? HV { get; private set; }
        public double? Depth { get; private set; }
    }
}
