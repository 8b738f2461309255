// Stand-in for the maker's autofunction library: contrast & brightness (and final contrast & brightness)
using System;
using Plugin.SEM.Interfaces.DataStructures;

namespace Plugin.SEM.Autofunctions
{
    /// <summary>
    /// Moves the detector's brightness towards the target mean grey level and its contrast towards the target spread:
    /// each iteration probes how the image responds to a small change and takes a secant step. Fails when the microscope
    /// reports no contrast/brightness on the quad (no detector).
    /// </summary>
    internal class ContrastBrightnessAutofunction : AutofunctionBase
    {
        private const double FullScale = 255.0;
        private readonly ContrastBrightnessAutofunctionSettings settings;
        private AbsoluteOpticalSettings start;
        private bool changed;
        private double min;
        private double max;

        public ContrastBrightnessAutofunction(AutofunctionContext context, ContrastBrightnessAutofunctionSettings settings)
            : base(context, settings)
        {
            this.settings = settings;
        }

        protected override AutofunctionResult Run()
        {
            start = ReadOptics();
            if (start?.Contrast == null || start.Brightness == null)
            {
                Summary = $"no detector contrast/brightness on quad {Quad}";
                return AutofunctionResult.fail;
            }

            double contrast = start.Contrast.Value;
            double brightness = start.Brightness.Value;
            // Detector values are fractions 0..1; a microscope reporting other values is left unbounded.
            var unit = contrast >= 0 && contrast <= 1 && brightness >= 0 && brightness <= 1;
            min = unit ? 0 : double.MinValue;
            max = unit ? 1 : double.MaxValue;

            var targetMean = settings.TargetMean * FullScale;
            var targetSpread = settings.TargetSpread * FullScale;
            Measure(contrast, brightness, out var mean, out var spread);
            var startMean = mean;
            var startSpread = spread;
            var converged = false;

            for (var iteration = 0; iteration < settings.MaxIterations; iteration++)
            {
                if (IsOnTarget(mean, spread, targetMean, targetSpread))
                {
                    converged = true;
                    break;
                }

                // Brightness towards the target mean.
                var probe = Math.Sign(targetMean - mean) * settings.ProbeStep;
                var probedBrightness = Clamp(brightness + probe);
                Measure(contrast, probedBrightness, out var probedMean, out _);
                brightness = Clamp(brightness + SecantStep(mean, probedMean, probedBrightness - brightness, targetMean));
                Measure(contrast, brightness, out mean, out spread);

                // Contrast towards the target spread.
                probe = Math.Sign(targetSpread - spread) * settings.ProbeStep;
                var probedContrast = Clamp(contrast + probe);
                Measure(probedContrast, brightness, out _, out var probedSpread);
                contrast = Clamp(contrast + SecantStep(spread, probedSpread, probedContrast - contrast, targetSpread));
                Measure(contrast, brightness, out mean, out spread);
            }
            converged = converged || IsOnTarget(mean, spread, targetMean, targetSpread);

            Summary = Invariant("contrast {0:0.000} -> {1:0.000}, brightness {2:0.000} -> {3:0.000}; mean {4:0.0} -> {5:0.0} (target {6:0.0}), spread {7:0.0} -> {8:0.0} (target {9:0.0})",
                start.Contrast.Value, contrast, start.Brightness.Value, brightness, startMean, mean, targetMean, startSpread, spread, targetSpread);
            return converged ? AutofunctionResult.OKd : AutofunctionResult.OKd_OutsideLimitsOrInconsistent;
        }

        protected override void Restore()
        {
            if (changed && start != null)
            {
                WriteOptics(start);
            }
        }

        private bool IsOnTarget(double mean, double spread, double targetMean, double targetSpread)
        {
            return Math.Abs(mean - targetMean) <= settings.MeanTolerance * FullScale
                && Math.Abs(spread - targetSpread) <= settings.SpreadTolerance * targetSpread;
        }

        // Step of the setting that brings the measure to the target, from the response to the probe; a fixed step when there
        // was no response (saturated image).
        private double SecantStep(double measure, double probedMeasure, double probe, double target)
        {
            double step;
            var slope = probe == 0 ? 0 : (probedMeasure - measure) / probe;
            if (Math.Abs(slope) > 1e-6)
            {
                step = (target - measure) / slope;
            }
            else
            {
                step = probe * 2;
            }
            return Math.Max(-settings.MaxStep, Math.Min(settings.MaxStep, step));
        }

        private double Clamp(double value)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private void Measure(double contrast, double brightness, out double mean, out double spread)
        {
            var optics = ReadOptics();
            optics.Contrast = contrast;
            optics.Brightness = brightness;
            WriteOptics(optics);
            changed = true;
            var image = Grab(Invariant("c{0:0.000}_b{1:0.000}", contrast, brightness));
            ImageMeasures.MeanAndSpread(image, out mean, out spread);
        }
    }
}
