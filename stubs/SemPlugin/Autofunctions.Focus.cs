// Stand-in for the maker's autofunction library: focus (Focus, FocusMaps, Focus after ..., Final Focus: one algorithm)
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Common.Quantities;

namespace Plugin.SEM.Autofunctions
{
    /// <summary>
    /// Sweeps the working distance around the current one (coarse, extended past the edge when the sharpest image lies there,
    /// then finer around the best), measures the sharpness of each grabbed image, sets the sharpest (parabola through the
    /// last three). OK when the peak lies inside the swept range, fail when the sharpness is flat (nothing to focus on).
    /// </summary>
    internal class FocusAutofunction : AutofunctionBase
    {
        private readonly FocusAutofunctionSettings settings;
        private readonly SortedDictionary<long, double> sharpnessByNanometres = new SortedDictionary<long, double>();
        private double startWd;
        private bool changed;

        public FocusAutofunction(AutofunctionContext context, FocusAutofunctionSettings settings)
            : base(context, settings)
        {
            this.settings = settings;
        }

        protected override AutofunctionResult Run()
        {
            startWd = Microscope.GetWorkingDistance(Beam);
            var steps = Math.Max(3, settings.CoarseSteps);
            var step = 2 * settings.Range / (steps - 1);
            var half = (steps - 1) / 2;
            for (var k = -half; k <= half; k++)
            {
                Measure(startWd + k * step);
            }

            var best = Best();
            var bestValue = sharpnessByNanometres[ToKey(best)];
            var lowest = sharpnessByNanometres.Values.Min();
            if (bestValue <= 0 || (bestValue - lowest) / bestValue < settings.MinimumSharpnessChange)
            {
                Restore();
                Summary = Invariant("sharpness flat over WD {0:0.0000}..{1:0.0000} mm ({2:G4}..{3:G4}), nothing to focus on; WD kept at {4:0.0000} mm",
                    FromKey(sharpnessByNanometres.Keys.First()) * 1e3, FromKey(sharpnessByNanometres.Keys.Last()) * 1e3,
                    lowest, bestValue, startWd * 1e3);
                return AutofunctionResult.fail;
            }

            // The sharpest at the edge of the sweep: go on in that direction while it gets sharper.
            for (var extension = 0; extension < settings.ExtensionSteps && IsAtEdge(best); extension++)
            {
                var direction = ToKey(best) == sharpnessByNanometres.Keys.First() ? -1 : 1;
                var next = best + direction * step;
                if (next < settings.MinimumWorkingDistance)
                {
                    break;
                }
                Measure(next);
                best = Best();
            }
            var inside = !IsAtEdge(best);

            for (var level = 0; level < settings.RefinementLevels; level++)
            {
                step /= Math.Max(2, settings.RefinementFactor);
                var centre = best;
                for (var k = -2; k <= 2; k++)
                {
                    Measure(centre + k * step);
                }
                best = Best();
            }

            var final = Interpolate(best, step);
            Microscope.SetWorkingDistance(Beam, new Length(final), true);
            changed = true;
            Summary = Invariant("WD {0:0.0000} mm -> {1:0.0000} mm, sharpness {2:G4} (lowest {3:G4}){4}",
                startWd * 1e3, final * 1e3, sharpnessByNanometres[ToKey(best)], sharpnessByNanometres.Values.Min(),
                inside ? "" : ", sharpest at the edge of the swept range");
            return inside ? AutofunctionResult.OKd : AutofunctionResult.OKd_OutsideLimitsOrInconsistent;
        }

        protected override void Restore()
        {
            if (changed)
            {
                Microscope.SetWorkingDistance(Beam, new Length(startWd), true);
            }
        }

        private void Measure(double wd)
        {
            wd = Math.Max(settings.MinimumWorkingDistance, wd);
            var key = ToKey(wd);
            if (sharpnessByNanometres.ContainsKey(key))
            {
                return;
            }
            Microscope.SetWorkingDistance(Beam, new Length(wd), true);
            changed = true;
            var image = Grab(Invariant("wd{0:0.0000}mm", wd * 1e3));
            sharpnessByNanometres[key] = ImageMeasures.Sharpness(image);
        }

        private double Best()
        {
            return FromKey(sharpnessByNanometres.Aggregate((a, b) => b.Value > a.Value ? b : a).Key);
        }

        private bool IsAtEdge(double wd)
        {
            var key = ToKey(wd);
            return key == sharpnessByNanometres.Keys.First() || key == sharpnessByNanometres.Keys.Last();
        }

        // Vertex of the parabola through the best and its two neighbours at the last step, when both were measured.
        private double Interpolate(double best, double step)
        {
            if (!sharpnessByNanometres.TryGetValue(ToKey(best - step), out var left)
                || !sharpnessByNanometres.TryGetValue(ToKey(best + step), out var right))
            {
                return best;
            }
            var centre = sharpnessByNanometres[ToKey(best)];
            var curvature = left - 2 * centre + right;
            if (curvature >= 0)
            {
                return best;
            }
            var offset = 0.5 * (left - right) / curvature * step;
            return best + Math.Max(-step, Math.Min(step, offset));
        }

        private static long ToKey(double wd)
        {
            return (long)Math.Round(wd * 1e9);
        }

        private static double FromKey(long key)
        {
            return key * 1e-9;
        }
    }
}
