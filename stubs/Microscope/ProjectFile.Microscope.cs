// Stand-in for the microscope: its part of the project file (starting state, the sample, drift and debris)
using System.Collections.Generic;

namespace Maps.Plugins.Data
{
    /// <summary>
    /// The microscope's starting state. Lengths in meters, angles in degrees, high voltage in volts.
    /// Pairs ([x, y]) are JSON arrays of two numbers.
    /// </summary>
    public partial class MicroscopeData
    {
        // Connection, vacuum, beams.
        public bool Connected { get; set; } = true;
        public bool VacuumPumped { get; set; } = true;
        public bool BeamOn { get; set; } = true;
        public bool InfraredAvailable { get; set; } = true;
        public bool IonBeamAvailable { get; set; }
        public bool NavCamExternal { get; set; }
        public double NavCamHfw { get; set; } = 5e-3;

        // Stage.
        public StageStartData StageStart { get; set; } = new StageStartData();
        public double[] StagePositionCorrection { get; set; } = { 0, 0 };
        public double[] BeamPositionCorrection { get; set; } = { 0, 0 };
        public double BeamShiftLimit { get; set; } = 50e-6;
        public bool AutoZeroBeamShift { get; set; } = true;
        public bool SamplePlaneSet { get; set; }
        public double SampleTiltDeg { get; set; }

        // Electron (and ion) optics.
        public double HighVoltage { get; set; } = 5000;
        public double Hfw { get; set; } = 100e-6;
        public double HfwMin { get; set; } = 100e-9;
        public double HfwMax { get; set; } = 4e-3;
        public double HfwCorrectionMultiplier { get; set; } = 1.0;
        public double WorkingDistance { get; set; } = 5e-3;
        public double InFocusWorkingDistance { get; set; } = 5e-3;
        /// <summary>Change of the in-focus working distance per meter of stage x and y (a sample surface that is not level).</summary>
        public double[] FocusSlope { get; set; } = { 0, 0 };
        /// <summary>Beam half-angle in radians: the blur radius is |working distance - in-focus distance| times this.</summary>
        public double ConvergenceAngle { get; set; } = 1e-2;
        public double ScanRotationDeg { get; set; }
        public double ScanRotationCalibrationOffsetDeg { get; set; }
        public double Contrast { get; set; } = 0.5;
        public double Brightness { get; set; } = 0.5;
        /// <summary>Image shift per kilovolt away from the starting high voltage (what energy alignment corrects), [x, y].</summary>
        public double[] ImageShiftPerKilovolt { get; set; } = { 0, 0 };
        /// <summary>Scan resolutions per beam ("Electron", "Ion", "IR"), each [width, height]; left out: the usual lists.</summary>
        public Dictionary<string, List<int[]>> Resolutions { get; set; }

        // Microtome.
        public bool SlicerReady { get; set; } = true;
        public string SlicerNotReadyReason { get; set; } = "The microtome is not initialized.";
        public double KnifeLimitLeft { get; set; } = 0;
        public double KnifeLimitRight { get; set; } = 4e-3;
        public double KnifeStart { get; set; } = 0;
        /// <summary>Knife position at which the knife passes over the sample block.</summary>
        public double KnifeSamplePosition { get; set; } = 1.5e-3;
        /// <summary>Feed position at start; also the height of the last cut made before the job.</summary>
        public double FeedStart { get; set; } = 100e-6;

        // The sample.
        public int SampleSeed { get; set; } = 1;
        public double[] SampleCenter { get; set; } = { 0, 0 };
        public double SampleRadius { get; set; } = 1e-3;
        /// <summary>Sample drift per cut made, [x, y].</summary>
        public double[] DriftPerCut { get; set; } = { 0, 0 };
        /// <summary>How much the sample changes from one cut to the next (0 = not at all, 0.05 = a little).</summary>
        public double ChangePerCut { get; set; } = 0.05;
        /// <summary>How much the image changes per kilovolt of high voltage (information depth).</summary>
        public double ChangePerKilovolt { get; set; } = 0.02;
        /// <summary>Pixel noise (standard deviation, fraction of full scale) at 1 microsecond dwell and one frame.</summary>
        public double Noise { get; set; } = 0.02;

        // Debris.
        /// <summary>Numbers of the cuts (1 = the first cut made by the microtome) that leave debris on the block face.</summary>
        public List<int> CutsWithDebris { get; set; } = new List<int>();
        public double DebrisSize { get; set; } = 5e-6;
        /// <summary>Place of the debris on the sample, [x, y]; left out: the starting stage position.</summary>
        public double[] DebrisPosition { get; set; }
        /// <summary>Knife passes over the block (without cutting) needed to sweep the debris away.</summary>
        public int DebrisClearingMoves { get; set; } = 1;
    }

    public class StageStartData
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double RotationDeg { get; set; }
        public double TiltDeg { get; set; }
    }
}
