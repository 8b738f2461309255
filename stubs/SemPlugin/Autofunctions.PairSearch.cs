// Stand-in for the maker's autofunction library: stigmator, stigmator centering, lens alignment and source tilt
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Imaging;

namespace Plugin.SEM.Autofunctions
{
    /// <summary>One X/Y pair of the optical settings an autofunction searches over.</summary>
    internal class OpticsPair
    {
        public OpticsPair(string name, Func<OpticalSettings, Pair<double>> get, Action<OpticalSettings, Pair<double>> set)
        {
            Name = name;
            Get = get;
            Set = set;
        }

        public string Name { get; }
        public Func<OpticalSettings, Pair<double>> Get { get; }
        public Action<OpticalSettings, Pair<double>> Set { get; }

        public static readonly OpticsPair Stigmator = new OpticsPair("Stigmator", o => o.Stigmator, (o, v) => o.Stigmator = v);
        public static readonly OpticsPair StigmatorCenteringX = new OpticsPair("StigmatorCenteringX", o => o.StigmatorCenteringX, (o, v) => o.StigmatorCenteringX = v);
        public static readonly OpticsPair StigmatorCenteringY = new OpticsPair("StigmatorCenteringY", o => o.StigmatorCenteringY, (o, v) => o.StigmatorCenteringY = v);
        public static readonly OpticsPair LensAlignment = new OpticsPair("LensAlign", o => o.LensAlign, (o, v) => o.LensAlign = v);
        public static readonly OpticsPair SourceTilt = new OpticsPair("SourceTilt", o => o.SourceTilt, (o, v) => o.SourceTilt = v);
    }

    /// <summary>
    /// Coordinate search: steps each X and Y of the pair(s) by +/- step, keeps a trial that measures better (sharpness, or
    /// mean intensity for source tilt) by more than the minimum gain, halves the step when nothing improves, sets the best.
    /// </summary>
    internal class PairSearchAutofunction : AutofunctionBase
    {
        private readonly AlignmentSearchSettings settings;
        private readonly IList<OpticsPair> pairs;
        private readonly Func<AdornedImage, double> measure;
        private readonly string measureName;
        private Dictionary<OpticsPair, Pair<double>> start;
        private bool changed;

        public PairSearchAutofunction(AutofunctionContext context, AlignmentSearchSettings settings, IList<OpticsPair> pairs,
            Func<AdornedImage, double> measure, string measureName)
            : base(context, settings)
        {
            this.settings = settings;
            this.pairs = pairs;
            this.measure = measure;
            this.measureName = measureName;
        }

        protected override AutofunctionResult Run()
        {
            var optics = ReadOptics();
            var missing = pairs.Where(p => optics == null || p.Get(optics) == null).Select(p => p.Name).ToList();
            if (missing.Any())
            {
                Summary = "the microscope reports no " + string.Join(", ", missing);
                return AutofunctionResult.fail;
            }

            start = pairs.ToDictionary(p => p, p => p.Get(optics).Clone());
            // Coordinates: (pair, axis 0 = X / 1 = Y).
            var current = pairs.ToDictionary(p => p, p => p.Get(optics).Clone());
            var coordinates = pairs.SelectMany(p => new[] { Tuple.Create(p, 0), Tuple.Create(p, 1) }).ToList();

            var best = Measure(current, "start");
            var startValue = best;
            var step = settings.Step;
            for (var iteration = 0; iteration < settings.MaxIterations && step >= settings.MinimumStep; iteration++)
            {
                var improved = false;
                foreach (var coordinate in coordinates)
                {
                    foreach (var direction in new[] { 1, -1 })
                    {
                        var trial = current.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
                        var pair = trial[coordinate.Item1];
                        if (coordinate.Item2 == 0)
                        {
                            pair.X += direction * step;
                        }
                        else
                        {
                            pair.Y += direction * step;
                        }
                        var value = Measure(trial, $"{coordinate.Item1.Name}{(coordinate.Item2 == 0 ? "X" : "Y")}{(direction > 0 ? "+" : "-")}");
                        if (value > best + Math.Abs(best) * settings.MinimumGain)
                        {
                            best = value;
                            current = trial;
                            improved = true;
                            break;
                        }
                    }
                }
                if (!improved)
                {
                    step /= 2;
                }
            }

            Apply(current);
            Summary = string.Join("; ", pairs.Select(p => $"{p.Name} {start[p]} -> {current[p]}"))
                + Invariant(", {0} {1:G4} -> {2:G4}", measureName, startValue, best);
            return AutofunctionResult.OKd;
        }

        protected override void Restore()
        {
            if (changed && start != null)
            {
                Apply(start);
            }
        }

        private double Measure(Dictionary<OpticsPair, Pair<double>> values, string label)
        {
            Apply(values);
            return measure(Grab(label));
        }

        private void Apply(Dictionary<OpticsPair, Pair<double>> values)
        {
            var optics = ReadOptics();
            foreach (var value in values)
            {
                value.Key.Set(optics, value.Value.Clone());
            }
            WriteOptics(optics);
            changed = true;
        }
    }
}
