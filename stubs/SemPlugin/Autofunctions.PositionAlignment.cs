// Stand-in for the maker's autofunction library: position alignment (rough and fine)
using System;
using Maps.LoggingService;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;

namespace Plugin.SEM.Autofunctions
{
    /// <summary>
    /// Grabs an image, registers it against the reference energy's image of the same place (kept from an earlier run),
    /// moves the beam shift by the measured offset, grabs again to check, and writes the energy's resulting correction
    /// (image shift) into the settings' InitialCorrection, where the autofunctions job reads it. With no reference image
    /// yet, the grabbed image becomes the reference. Sign convention as the plug-in's stabilization:
    /// correction += (shiftX, -shiftY) * pixel size.
    /// </summary>
    internal class PositionAlignmentAutofunction : AutofunctionBase
    {
        private const int MaxCorrections = 3;
        private const double ConvergedPixels = 1.0;
        private readonly IPositionAlignmentSettings settings;
        private Pair<double> startBeamShift;

        public PositionAlignmentAutofunction(AutofunctionContext context, IPositionAlignmentSettings settings, AutofunctionSettingsBase tuning)
            : base(context, tuning)
        {
            this.settings = settings;
        }

        protected override AutofunctionResult Run()
        {
            var width = settings.Resolution.Width > 0 ? settings.Resolution.Width : Tuning.MaxImageWidth;
            var dwell = settings.DwellTime > 0 ? settings.DwellTime : Tuning.DwellTime;
            var frames = settings.NumberOfFrames > 0 ? settings.NumberOfFrames : Tuning.NumberOfFrames;
            var hfw = Microscope.GetHfw(Beam);
            var correction = new BeamShiftXYCorrection(Context.ImageShift ?? new BeamShiftXYCorrection(0, 0));

            var image = Grab("test0", width, dwell, frames);
            var store = Context.ReferenceImages;
            var reference = store.Get(Context.DataStorage, Context.TileLayerGuid, Context.TilesetName, Context.Position, Context.ReferenceEnergyIndex);
            if (reference != null && reference.Hfw.HasValue && Math.Abs(reference.Hfw.Value - hfw) > 0.01 * hfw)
            {
                Log.Warning(this, Invariant("Reference image has another field of view ({0:G4} m, now {1:G4} m): not used", reference.Hfw.Value, hfw));
                reference = null;
            }
            if (reference == null)
            {
                store.Put(Context.DataStorage, Context.TileLayerGuid, Context.TilesetName, Context.Position, Context.EnergyIndex, image, hfw);
                WriteInitialCorrection(correction);
                Summary = Invariant("no reference image of energy {0} here yet: image stored as reference of energy {1}; correction kept at {2}",
                    Context.ReferenceEnergyIndex, Context.EnergyIndex, correction);
                return AutofunctionResult.OKd;
            }

            var pixelSize = (reference.Hfw ?? hfw) / Math.Max(1, reference.Image.Image.Size.Width);
            var start = new BeamShiftXYCorrection(correction);
            double firstShift = 0, lastShift = 0;
            for (var iteration = 0; ; iteration++)
            {
                var info = PositionAlignmentHelper.RegisterImages(reference.Image, image, settings);
                if (info == null || !info.Successfull)
                {
                    WriteInitialCorrection(correction);
                    Summary = Invariant("registration against the reference failed (try {0}); correction {1} -> {2}", iteration + 1, start, correction);
                    return AutofunctionResult.fail;
                }

                var shiftX = info.ShiftInPixels.X;
                var shiftY = info.ShiftInPixels.Y;
                lastShift = Math.Sqrt(shiftX * shiftX + shiftY * shiftY);
                if (iteration == 0)
                {
                    firstShift = lastShift;
                }
                if (lastShift < ConvergedPixels / 2 || iteration == MaxCorrections)
                {
                    break;
                }

                var delta = new BeamShiftXYCorrection(shiftX * pixelSize, -shiftY * pixelSize);
                correction += delta;
                var beamShift = Microscope.Stage.GetBeamShift(Beam) ?? Pair.Create(0.0, 0.0);
                if (startBeamShift == null)
                {
                    startBeamShift = beamShift.Clone();
                }
                Microscope.Stage.SetBeamShift(Beam, Pair.Create(beamShift.X + delta.DeltaX, beamShift.Y + delta.DeltaY));
                image = Grab(Invariant("test{0}", iteration + 1), width, dwell, frames);
            }

            WriteInitialCorrection(correction);
            if (Context.EnergyIndex == Context.ReferenceEnergyIndex)
            {
                // The reference energy keeps its reference current (the sample changes from cut to cut).
                store.Put(Context.DataStorage, Context.TileLayerGuid, Context.TilesetName, Context.Position, Context.EnergyIndex, image, hfw);
            }
            var converged = lastShift <= ConvergedPixels;
            Summary = Invariant("offset to energy {0}'s reference {1:0.0} px -> {2:0.0} px (pixel {3:G3} m); correction {4} -> {5}",
                Context.ReferenceEnergyIndex, firstShift, lastShift, pixelSize, start, correction);
            return converged ? AutofunctionResult.OKd : AutofunctionResult.OKd_OutsideLimitsOrInconsistent;
        }

        protected override void Restore()
        {
            if (startBeamShift != null)
            {
                Microscope.Stage.SetBeamShift(Beam, startBeamShift);
            }
        }

        // The job reads the result from the settings' InitialCorrection.
        private void WriteInitialCorrection(BeamShiftXYCorrection correction)
        {
            if (settings is PositionAlignmentSettings own)
            {
                own.InitialCorrection = new BeamShiftXYCorrection(correction);
                return;
            }
            Log.Warning(this, $"The position alignment settings ({settings.GetType().Name}) do not take the correction {correction}");
        }
    }
}
