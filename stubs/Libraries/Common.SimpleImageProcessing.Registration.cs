// Stand-in for the maker's libraries: Common.SimpleImageProcessing (image registration)
using System;
using System.Windows;
using Rendario.Imaging;

namespace Common.SimpleImageProcessing
{
    // Result of RegistrationX.Register(img1, img2, ...).
    // Sign convention: img1(p + ShiftInPixels) shows what img2 shows at p, i.e. img2 drawn at ShiftInPixels onto
    // img1 aligns them; ShiftInPixels is how far img1's content lies right (x) and down (y) of img2's.
    public class RegistrationInfo
    {
        public bool Successfull { get; internal set; }

        // Image axes: x to the right, y downwards.
        public Vector ShiftInPixels { get; internal set; }

        // ShiftInPixels times the pixel size, still in image axes (y downwards); zero when the pixel size is unknown.
        public Vector ShiftInMeters { get; internal set; }

        // Normalized cross-correlation (-1..1) of the overlapping parts of the two images at the found shift.
        public double Quality { get; internal set; }

        // How many standard deviations the correlation peak stands above the rest of the correlation surface
        // (unrelated images: about 6).
        public double PeakSignificance { get; internal set; }

        // Why the registration failed (empty when it succeeded).
        public string Message { get; internal set; } = string.Empty;

        public override string ToString()
        {
            return FormattableString.Invariant(
                $"success={Successfull} shift=({ShiftInPixels.X:0.00}, {ShiftInPixels.Y:0.00}) px = ({ShiftInMeters.X:G4}, {ShiftInMeters.Y:G4}) m quality={Quality:0.000} peak={PeakSignificance:0.0} sigma {Message}");
        }
    }

    public enum Strategy
    {
        Strategy_1
    }

    // Translation registration by phase correlation: on images reduced to at most WorkingSize pixels across,
    // then refined at full resolution on the central part of the overlap; sub-pixel by a (log) parabola through the peak.
    public static class RegistrationX
    {
        public const int WorkingSize = 512;

        // Registrations whose overlapping parts correlate less than this are reported unsuccessful.
        public const double MinimumQuality = 0.3;

        // Registrations whose phase correlation peak stands less than this many standard deviations above
        // the rest of the correlation surface are reported unsuccessful.
        public const double MinimumPeakSignificance = 8;

        // Shifts larger than maxShiftPercent of the image width (x) or height (y) are reported unsuccessful
        // (maxShiftPercent <= 0: up to 50 %). See RegistrationInfo for the sign convention.
        public static RegistrationInfo Register(Img img1, Img img2, int maxShiftPercent, Strategy strategy)
        {
            var info = new RegistrationInfo { ShiftInPixels = new Vector(0, 0), ShiftInMeters = new Vector(0, 0) };
            if (img1 == null || img2 == null || img1.width < 4 || img1.height < 4 || img2.width < 4 || img2.height < 4)
            {
                info.Message = "images missing or too small";
                return info;
            }

            // coarse: both images reduced by the same integer factor
            var factor = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Max(img1.width, img2.width), Math.Max(img1.height, img2.height)) / (double)WorkingSize));
            var small1 = factor == 1 ? img1 : Reduce(img1, factor);
            var small2 = factor == 1 ? img2 : Reduce(img2, factor);
            var coarse = PhaseCorrelation.Find(small1.data, small1.width, 0, 0, small1.width, small1.height,
                small2.data, small2.width, 0, 0, small2.width, small2.height);
            var shift = new Vector(coarse.X * factor, coarse.Y * factor);

            // fine: the central part of the overlap at full resolution
            if (factor > 1)
            {
                var dx = (int)Math.Round(shift.X);
                var dy = (int)Math.Round(shift.Y);
                var x1 = Math.Max(0, dx);
                var y1 = Math.Max(0, dy);
                var w = Math.Min(img1.width, img2.width + dx) - x1;
                var h = Math.Min(img1.height, img2.height + dy) - y1;
                if (w >= 16 && h >= 16)
                {
                    var cw = Math.Min(w, WorkingSize);
                    var ch = Math.Min(h, WorkingSize);
                    var cx = x1 + (w - cw) / 2;
                    var cy = y1 + (h - ch) / 2;
                    var fine = PhaseCorrelation.Find(img1.data, img1.width, cx, cy, cw, ch,
                        img2.data, img2.width, cx - dx, cy - dy, cw, ch);
                    // the fine shift stays near the coarse one unless the fine correlation went astray
                    if (Math.Abs(fine.X - dx) <= 2 * factor && Math.Abs(fine.Y - dy) <= 2 * factor)
                    {
                        shift = new Vector(fine.X, fine.Y);
                    }
                }
            }

            info.ShiftInPixels = shift;
            info.PeakSignificance = coarse.Significance;
            info.Quality = OverlapCorrelation(img1, img2, (int)Math.Round(shift.X), (int)Math.Round(shift.Y));

            var percent = maxShiftPercent > 0 ? Math.Min(100, maxShiftPercent) : 50;
            var maxX = percent / 100.0 * img1.width;
            var maxY = percent / 100.0 * img1.height;
            if (Math.Abs(shift.X) > maxX || Math.Abs(shift.Y) > maxY)
            {
                info.Message = FormattableString.Invariant($"shift exceeds {percent} % of the image");
            }
            else if (info.PeakSignificance < MinimumPeakSignificance)
            {
                info.Message = FormattableString.Invariant($"weak correlation peak ({info.PeakSignificance:0.0} sigma)");
            }
            else if (!(info.Quality >= MinimumQuality))
            {
                info.Message = FormattableString.Invariant($"overlapping parts correlate poorly ({info.Quality:0.000})");
            }
            else
            {
                info.Successfull = true;
            }
            return info;
        }

        // Registration of two grabbed images; ShiftInMeters uses the pixel size of img1 (of img2 when img1's is unknown).
        // Image axes: a stage y (upwards) correction is the negative of ShiftInMeters.Y.
        public static RegistrationInfo Register(AdornedImage img1, AdornedImage img2, int maxShiftPercent, Strategy strategy = Strategy.Strategy_1)
        {
            if (img1?.Image == null || img2?.Image == null)
            {
                return new RegistrationInfo { ShiftInPixels = new Vector(0, 0), ShiftInMeters = new Vector(0, 0), Message = "images missing" };
            }
            var info = Register(ImgAdornedTypeConvertor.CreateFrom(img1), ImgAdornedTypeConvertor.CreateFrom(img2), maxShiftPercent, strategy);
            var metadata = img1.Metadata != null && img1.Metadata.HasPixelSize ? img1.Metadata : img2.Metadata;
            if (metadata != null && metadata.HasPixelSize)
            {
                info.ShiftInMeters = new Vector(info.ShiftInPixels.X * metadata.PixelSizeX, info.ShiftInPixels.Y * metadata.PixelSizeY);
            }
            else if (info.Successfull)
            {
                info.Message = "pixel size unknown, no shift in meters";
            }
            return info;
        }

        // Mean of factor x factor blocks (the last partial blocks included).
        private static Img Reduce(Img img, int factor)
        {
            var w = (img.width + factor - 1) / factor;
            var h = (img.height + factor - 1) / factor;
            var sums = new float[w * h];
            var counts = new int[w * h];
            for (var y = 0; y < img.height; y++)
            {
                var row = (y / factor) * w;
                for (var x = 0; x < img.width; x++)
                {
                    sums[row + x / factor] += img.data[y * img.width + x];
                    counts[row + x / factor]++;
                }
            }
            for (var i = 0; i < sums.Length; i++)
            {
                sums[i] /= counts[i];
            }
            return new Img(w, h, sums);
        }

        // Pearson correlation of img1(p + (dx, dy)) and img2(p) over the pixels both have.
        private static double OverlapCorrelation(Img img1, Img img2, int dx, int dy)
        {
            var x0 = Math.Max(0, -dx);
            var y0 = Math.Max(0, -dy);
            var x1 = Math.Min(img2.width, img1.width - dx);
            var y1 = Math.Min(img2.height, img1.height - dy);
            if (x1 - x0 < 2 || y1 - y0 < 2)
            {
                return 0;
            }
            double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
            long n = 0;
            for (var y = y0; y < y1; y++)
            {
                for (var x = x0; x < x1; x++)
                {
                    double a = img1.data[(y + dy) * img1.width + x + dx];
                    double b = img2.data[y * img2.width + x];
                    sa += a;
                    sb += b;
                    saa += a * a;
                    sbb += b * b;
                    sab += a * b;
                    n++;
                }
            }
            var cov = sab - sa * sb / n;
            var va = saa - sa * sa / n;
            var vb = sbb - sb * sb / n;
            return va > 0 && vb > 0 ? cov / Math.Sqrt(va * vb) : 0;
        }
    }

    internal struct CorrelationPeak
    {
        public double X;
        public double Y;
        public double Significance;
    }

    internal static class PhaseCorrelation
    {
        // The cross power spectrum is divided by the square root of its magnitude (not by the magnitude, which
        // would let noise-only frequencies weigh as much as the image's) and smoothed so that the peak is a
        // Gaussian of PeakSmoothing pixels: robust against noise, and a parabola through the logarithms of the
        // three values around the peak finds its centre to about a tenth of a pixel.
        private const double Whitening = 0.5;
        private const double PeakSmoothing = 1.5;
        // Shift d with a(p + d) = b(p) between the part (ax, ay, aw, ah) of image a (aStride wide) and the part
        // (bx, by, bw, bh) of image b. Each part is made zero-mean, tapered at its borders and zero-padded
        // to a power of two.
        internal static CorrelationPeak Find(float[] a, int aStride, int ax, int ay, int aw, int ah,
            float[] b, int bStride, int bx, int by, int bw, int bh)
        {
            var n = NextPowerOfTwo(Math.Max(aw, bw));
            var m = NextPowerOfTwo(Math.Max(ah, bh));
            var aRe = Prepare(a, aStride, ax, ay, aw, ah, n, m);
            var bRe = Prepare(b, bStride, bx, by, bw, bh, n, m);
            var aIm = new double[n * m];
            var bIm = new double[n * m];
            Fft.Transform2D(aRe, aIm, n, m, false);
            Fft.Transform2D(bRe, bIm, n, m, false);

            // cross power spectrum A conj(B) / |A conj(B)|^Whitening, Gaussian smoothed
            for (var i = 0; i < aRe.Length; i++)
            {
                var re = aRe[i] * bRe[i] + aIm[i] * bIm[i];
                var im = aIm[i] * bRe[i] - aRe[i] * bIm[i];
                var magnitude = Math.Pow(re * re + im * im, 0.5 * Whitening);
                if (magnitude > 1e-12)
                {
                    var fx = Frequency(i % n, n);
                    var fy = Frequency(i / n, m);
                    var g = Math.Exp(-2 * Math.PI * Math.PI * PeakSmoothing * PeakSmoothing * (fx * fx + fy * fy));
                    aRe[i] = g * re / magnitude;
                    aIm[i] = g * im / magnitude;
                }
                else
                {
                    aRe[i] = 0;
                    aIm[i] = 0;
                }
            }
            Fft.Transform2D(aRe, aIm, n, m, true);

            var best = 0;
            double sum = 0, sumSquares = 0;
            for (var i = 0; i < aRe.Length; i++)
            {
                sum += aRe[i];
                sumSquares += aRe[i] * aRe[i];
                if (aRe[i] > aRe[best])
                {
                    best = i;
                }
            }
            var bx0 = best % n;
            var by0 = best / n;
            var peak = aRe[best];

            // spread of the surface away from the peak
            double restSum = sum, restSquares = sumSquares;
            long restCount = aRe.Length;
            var exclude = (int)Math.Ceiling(3 * PeakSmoothing);
            for (var ky = -exclude; ky <= exclude; ky++)
            {
                for (var kx = -exclude; kx <= exclude; kx++)
                {
                    var v = aRe[Wrap(by0 + ky, m) * n + Wrap(bx0 + kx, n)];
                    restSum -= v;
                    restSquares -= v * v;
                    restCount--;
                }
            }
            var mean = restSum / restCount;
            var std = Math.Sqrt(Math.Max(1e-30, restSquares / restCount - mean * mean));

            var subX = Parabola(aRe[by0 * n + Wrap(bx0 - 1, n)], peak, aRe[by0 * n + Wrap(bx0 + 1, n)]);
            var subY = Parabola(aRe[Wrap(by0 - 1, m) * n + bx0], peak, aRe[Wrap(by0 + 1, m) * n + bx0]);
            var dx = (bx0 > n / 2 ? bx0 - n : bx0) + subX + ax - bx;
            var dy = (by0 > m / 2 ? by0 - m : by0) + subY + ay - by;
            return new CorrelationPeak { X = dx, Y = dy, Significance = (peak - mean) / std };
        }

        private static double[] Prepare(float[] src, int stride, int x0, int y0, int w, int h, int n, int m)
        {
            double mean = 0;
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    mean += src[(y0 + y) * stride + x0 + x];
                }
            }
            mean /= (double)w * h;
            var wx = Taper(w);
            var wy = Taper(h);
            var result = new double[n * m];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    result[y * n + x] = (src[(y0 + y) * stride + x0 + x] - mean) * wx[x] * wy[y];
                }
            }
            return result;
        }

        // Tukey window: 1 in the middle, cosine to 0 over the outer eighth on each side.
        private static double[] Taper(int length)
        {
            var window = new double[length];
            var edge = Math.Max(1, length / 8);
            for (var i = 0; i < length; i++)
            {
                var d = Math.Min(i, length - 1 - i);
                window[i] = d >= edge ? 1 : 0.5 - 0.5 * Math.Cos(Math.PI * (d + 0.5) / edge);
            }
            return window;
        }

        // Cycles per pixel of the index-th FFT coefficient of n.
        private static double Frequency(int index, int n)
        {
            return (index > n / 2 ? index - n : index) / (double)n;
        }

        private static double Parabola(double left, double center, double right)
        {
            if (left > 0 && center > 0 && right > 0)
            {
                left = Math.Log(left);
                center = Math.Log(center);
                right = Math.Log(right);
            }
            var denominator = left - 2 * center + right;
            if (Math.Abs(denominator) < 1e-15)
            {
                return 0;
            }
            return Math.Max(-0.5, Math.Min(0.5, 0.5 * (left - right) / denominator));
        }

        private static int Wrap(int i, int n)
        {
            return ((i % n) + n) % n;
        }

        private static int NextPowerOfTwo(int value)
        {
            var p = 1;
            while (p < value)
            {
                p <<= 1;
            }
            return p;
        }
    }

    // Radix-2 complex FFT on separate real and imaginary arrays.
    internal static class Fft
    {
        // Rows of n values, m rows; n and m powers of two. The inverse is scaled by 1 / (n m).
        internal static void Transform2D(double[] re, double[] im, int n, int m, bool inverse)
        {
            var rowRe = new double[n];
            var rowIm = new double[n];
            for (var y = 0; y < m; y++)
            {
                Array.Copy(re, y * n, rowRe, 0, n);
                Array.Copy(im, y * n, rowIm, 0, n);
                Transform(rowRe, rowIm, inverse);
                Array.Copy(rowRe, 0, re, y * n, n);
                Array.Copy(rowIm, 0, im, y * n, n);
            }
            var colRe = new double[m];
            var colIm = new double[m];
            for (var x = 0; x < n; x++)
            {
                for (var y = 0; y < m; y++)
                {
                    colRe[y] = re[y * n + x];
                    colIm[y] = im[y * n + x];
                }
                Transform(colRe, colIm, inverse);
                for (var y = 0; y < m; y++)
                {
                    re[y * n + x] = colRe[y];
                    im[y * n + x] = colIm[y];
                }
            }
            if (inverse)
            {
                var scale = 1.0 / ((double)n * m);
                for (var i = 0; i < re.Length; i++)
                {
                    re[i] *= scale;
                    im[i] *= scale;
                }
            }
        }

        private static void Transform(double[] re, double[] im, bool inverse)
        {
            var n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                var bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    var t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (var length = 2; length <= n; length <<= 1)
            {
                var angle = (inverse ? 2 : -2) * Math.PI / length;
                var wRe = Math.Cos(angle);
                var wIm = Math.Sin(angle);
                for (var start = 0; start < n; start += length)
                {
                    double cRe = 1, cIm = 0;
                    for (var k = 0; k < length / 2; k++)
                    {
                        var i = start + k;
                        var j = i + length / 2;
                        var tRe = re[j] * cRe - im[j] * cIm;
                        var tIm = re[j] * cIm + im[j] * cRe;
                        re[j] = re[i] - tRe;
                        im[j] = im[i] - tIm;
                        re[i] += tRe;
                        im[i] += tIm;
                        var next = cRe * wRe - cIm * wIm;
                        cIm = cRe * wIm + cIm * wRe;
                        cRe = next;
                    }
                }
            }
        }
    }
}
