/*
 * Static cutting defaults: a table of ten velocities picked by index, a list of slice thicknesses
 * and a fixed 40 nm thickness, which the CuttingSettings constructor reads.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public static class ConfigurationDefaults
    {
        public static double[] CuttingVelocities = new double[] { 100e-6, 200e-6, 300e-6, 400e-6, 500e-6, 600e-6, 700e-6, 800e-6, 900e-6, 1000e-6 };
        public static int DefaultCuttingVelocityIndex = 1;
        public static double[] AvailableSliceThickness = new double[] { 10, 20, 30, 40, 50, 60 };

        public static double DefaultCuttingVelocity()
        {
            // With the default index 1 this returns 200e-6; an index outside 0 to 9 throws.
            return CuttingVelocities[DefaultCuttingVelocityIndex];
        }

        public static double DefaultCuttingThickness_nm()
        {
            return 40;
        }
    }

}
