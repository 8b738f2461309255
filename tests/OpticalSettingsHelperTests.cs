/*
 * Checks that CalculateRelative and CalculateAbsolute undo each other: the delta is the target
 * minus the reference, and adding it back to the reference gives the target. For example contrast
 * 0.6 - 0.4 = 0.2 and source tilt (3, -1) - (1, 2) = (2, -3), both restored exactly.
 */
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Xunit;

namespace MEA.Tests
{
    public class OpticalSettingsHelperTests
    {
        [Fact]
        public void RelativeThenAbsoluteGivesTheTargetBackAndMissingPairsStayMissing()
        {
            var reference = new AbsoluteOpticalSettings
            {
                Contrast = 0.4, Brightness = 0.5, WD = 4e-3,
                SourceTilt = new Pair<double>(1, 2), ImageShift = new BeamShiftXYCorrection(1e-6, 0)
            };
            var target = new AbsoluteOpticalSettings
            {
                Contrast = 0.6, Brightness = 0.45, WD = 4.2e-3,
                SourceTilt = new Pair<double>(3, -1), Stigmator = new Pair<double>(0.1, 0.2),
                ImageShift = new BeamShiftXYCorrection(3e-6, -2e-6)
            };

            var delta = reference.CalculateRelative(target);
            var back = delta.CalculateAbsolute(reference);

            Assert.Equal(0.2, delta.Contrast.Value, 9);
            Assert.Equal(new Pair<double>(2, -3), delta.SourceTilt);
            // Stigmator is set only on the target, so with no reference value the delta has none.
            Assert.Null(delta.Stigmator);
            Assert.Equal(0.6, back.Contrast.Value, 9);
            Assert.Equal(4.2e-3, back.WD.Value, 12);
            Assert.Equal(new Pair<double>(3, -1), back.SourceTilt);
            Assert.Equal(3e-6, back.ImageShift.DeltaX, 12);
            Assert.Equal(-2e-6, back.ImageShift.DeltaY, 12);
        }
    }
}
