/*
 * Extension methods that convert optical settings between absolute values and offsets from a base
 * point. CalculateRelative subtracts a base from a target field by field, and CalculateAbsolute
 * adds such an offset back onto a base. For fields present on both sides, the round trip returns
 * the target. Pair fields go through SafeOp, which yields null when either side is missing, while
 * the other fields use their own + and - operators.
 */
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public static class OpticalSettingsHelper
    {

        public static AbsoluteOpticalSettings CalculateAbsolute(this RelativeOpticalSettings delta, AbsoluteOpticalSettings basePoint)
        {

            var result = new AbsoluteOpticalSettings();

            // A null base throws. A null delta means no offset, and the base's Clone result is
            // returned.
            if (basePoint == null)
            {
                throw new System.Exception("basepoint must not be null");
            }

            if (delta == null)
            {
                return (AbsoluteOpticalSettings)basePoint.Clone();
            }

            // For example, delta (1, 2) on base (10, 20) gives (11, 22).
            result.SourceTilt = SafeOp(delta.SourceTilt, 1, basePoint.SourceTilt);
            result.Contrast = delta.Contrast + basePoint.Contrast;
            result.Brightness = delta.Brightness + basePoint.Brightness;
            result.WD = delta.WD + basePoint.WD;
            result.LensAlign = SafeOp(delta.LensAlign, 1, basePoint.LensAlign);
            result.StigmatorCenteringX = SafeOp(delta.StigmatorCenteringX, 1, basePoint.StigmatorCenteringX);
            result.StigmatorCenteringY = SafeOp(delta.StigmatorCenteringY, 1, basePoint.StigmatorCenteringY);
            result.Stigmator = SafeOp(delta.Stigmator, 1, basePoint.Stigmator);
            result.ImageShift = delta.ImageShift + basePoint.ImageShift;


            return result;
        }


        public static RelativeOpticalSettings CalculateRelative(this AbsoluteOpticalSettings basePoint, AbsoluteOpticalSettings target)
        {
            var result = new RelativeOpticalSettings();

            // A coef of -1 turns SafeOp into subtraction: target (11, 25) minus base (10, 20)
            // gives (1, 5).
            result.SourceTilt = SafeOp(target.SourceTilt, -1, basePoint.SourceTilt);
            result.Contrast = target.Contrast - basePoint.Contrast;
            result.Brightness = target.Brightness - basePoint.Brightness;
            result.WD = target.WD - basePoint.WD;
            result.LensAlign = SafeOp(target.LensAlign, -1, basePoint.LensAlign);
            result.StigmatorCenteringX = SafeOp(target.StigmatorCenteringX, -1, basePoint.StigmatorCenteringX);
            result.StigmatorCenteringY = SafeOp(target.StigmatorCenteringY, -1, basePoint.StigmatorCenteringY);
            result.Stigmator = SafeOp(target.Stigmator, -1, basePoint.Stigmator);
            result.ImageShift = target.ImageShift - basePoint.ImageShift;


            return result;
        }


        private static Pair<double> SafeOp(Pair<double> input1, double coef, Pair<double> input2)
        {
            // Null on either side makes the result null; a missing pair is not treated as zero.
            if (input1 == null || input2 == null) { return null; }

            return new Pair<double>(input1.X + coef * input2.X, input1.Y + coef * input2.Y);

        }
    }
}
