// Stand-in for the maker's autofunction library: the settings of the autofunctions (what a definition's Settings holds)
using AutoFunctionLibrarySem.Interfaces.Settings;

namespace Plugin.SEM.Autofunctions
{
    /// <summary>Grab settings shared by the autofunctions. An autofunction whose definition carries other settings uses the defaults.</summary>
    public class AutofunctionSettingsBase : ISettings
    {
        /// <summary>Images are grabbed at the tile set's resolution, scaled down to at most this width.</summary>
        public int MaxImageWidth { get; set; } = 512;
        public double DwellTime { get; set; } = 1e-6;
        public int NumberOfFrames { get; set; } = 1;
    }

    /// <summary>Focus (all variants): a coarse sweep of working distances around the current one, then finer sweeps around the best.</summary>
    public class FocusAutofunctionSettings : AutofunctionSettingsBase
    {
        /// <summary>Half width of the coarse sweep (m).</summary>
        public double Range { get; set; } = 0.5e-3;
        public int CoarseSteps { get; set; } = 11;
        /// <summary>Finer sweeps after the coarse one, each with the step divided by RefinementFactor.</summary>
        public int RefinementLevels { get; set; } = 2;
        public int RefinementFactor { get; set; } = 4;
        /// <summary>Extra coarse steps tried beyond the range when the sharpest image lies at its edge.</summary>
        public int ExtensionSteps { get; set; } = 4;
        /// <summary>Relative change of sharpness over the sweep below which there is nothing to focus on.</summary>
        public double MinimumSharpnessChange { get; set; } = 0.05;
        public double MinimumWorkingDistance { get; set; } = 0.5e-3;
    }

    /// <summary>Contrast and brightness: detector settings moved so that the grey levels reach a target mean and spread.</summary>
    public class ContrastBrightnessAutofunctionSettings : AutofunctionSettingsBase
    {
        /// <summary>Target mean grey level as a fraction of full scale (255).</summary>
        public double TargetMean { get; set; } = 0.5;
        /// <summary>Target standard deviation of the grey levels as a fraction of full scale.</summary>
        public double TargetSpread { get; set; } = 0.18;
        public double MeanTolerance { get; set; } = 0.04;
        /// <summary>Relative tolerance of the spread.</summary>
        public double SpreadTolerance { get; set; } = 0.15;
        public int MaxIterations { get; set; } = 4;
        /// <summary>Change of contrast or brightness used to measure how the image responds.</summary>
        public double ProbeStep { get; set; } = 0.05;
        /// <summary>Largest change of contrast or brightness in one iteration.</summary>
        public double MaxStep { get; set; } = 0.3;
    }

    /// <summary>Stigmator, stigmator centering, lens alignment, source tilt: a coordinate search over the X/Y pair(s).</summary>
    public class AlignmentSearchSettings : AutofunctionSettingsBase
    {
        public double Step { get; set; } = 0.02;
        public double MinimumStep { get; set; } = 0.005;
        public int MaxIterations { get; set; } = 4;
        /// <summary>Relative improvement a trial must bring to be kept (below it is taken as noise).</summary>
        public double MinimumGain { get; set; } = 0.01;
    }
}
