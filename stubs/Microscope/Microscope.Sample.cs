// Stand-in for the microscope: the synthetic sample its images are computed from
using System;
using System.Threading.Tasks;

namespace Plugin.SEM.Microscope
{
    /// <summary>What one grab sees, taken from the microscope state. Lengths in meters, in the sample's own frame.</summary>
    internal sealed class GrabView
    {
        public int Width;
        public int Height;
        public double PixelSize;
        /// <summary>Point of the sample at the image center.</summary>
        public double CenterX;
        public double CenterY;
        /// <summary>Direction of the image x axis in the sample frame (radians).</summary>
        public double AngleRad;
        /// <summary>Depth phase: grows with the cuts made and with the high voltage.</summary>
        public double Phase;
        public double BlurSigmaPixels;
        public double Contrast = 0.5;
        public double Brightness = 0.5;
        public double NoiseSigma;
        public int NoiseSeed;
        public bool Signal = true;
        public bool Debris;
        public double DebrisX;
        public double DebrisY;
        public double DebrisRadius;
    }

    /// <summary>
    /// One procedural grey-level sample surface made of value noise octaves from 2 mm down to 2 nm in three groups:
    /// coarse (above 20 um: slow shading), middle (20 um to 0.6 um: cells with sharp borders) and fine (below
    /// 0.6 um: granules, weaker the finer). A second noise field is mixed in by the depth phase, so the surface
    /// changes a little with every cut. The sample is a disc on a dark holder.
    /// </summary>
    internal sealed class SyntheticSample
    {
        private const int TableSize = 4096;
        private const int OctaveCount = 21;
        private const double CoarsestScale = 2e-3;
        private const int Groups = 3;

        private readonly double[] tableA = new double[TableSize];
        private readonly double[] tableB = new double[TableSize];
        private readonly double[] octaveScale = new double[OctaveCount];
        private readonly double[] octaveCos = new double[OctaveCount];
        private readonly double[] octaveSin = new double[OctaveCount];
        private readonly double[] octaveOffsetX = new double[OctaveCount];
        private readonly double[] octaveOffsetY = new double[OctaveCount];
        private readonly int[] octaveSeed = new int[OctaveCount];
        private readonly int[] octaveGroup = new int[OctaveCount];
        private readonly double[] octaveWeight = new double[OctaveCount];
        private readonly double centerX;
        private readonly double centerY;
        private readonly double radius;

        public SyntheticSample(int seed, double centerX, double centerY, double radius)
        {
            this.centerX = centerX;
            this.centerY = centerY;
            this.radius = radius;

            var random = new Random(seed);
            for (int i = 0; i < TableSize; i++)
            {
                tableA[i] = random.NextDouble() * 2 - 1;
                tableB[i] = random.NextDouble() * 2 - 1;
            }
            for (int k = 0; k < OctaveCount; k++)
            {
                octaveScale[k] = CoarsestScale / Math.Pow(2, k);
                double angle = random.NextDouble() * 2 * Math.PI;
                octaveCos[k] = Math.Cos(angle);
                octaveSin[k] = Math.Sin(angle);
                octaveOffsetX[k] = random.NextDouble() * 1000;
                octaveOffsetY[k] = random.NextDouble() * 1000;
                octaveSeed[k] = random.Next();

                double scale = octaveScale[k];
                if (scale > 20e-6)
                {
                    octaveGroup[k] = 0;
                    octaveWeight[k] = 1;
                }
                else if (scale > 0.6e-6)
                {
                    octaveGroup[k] = 1;
                    octaveWeight[k] = Math.Pow(scale / 20e-6, 0.3);
                }
                else
                {
                    octaveGroup[k] = 2;
                    octaveWeight[k] = Math.Pow(scale / 0.6e-6, 0.5);
                }
            }

            // Each group is scaled to unit variance: value noise with smoothstep weights over values uniform
            // in [-1, 1] has a variance of about 0.18.
            var variance = new double[Groups];
            for (int k = 0; k < OctaveCount; k++)
            {
                variance[octaveGroup[k]] += octaveWeight[k] * octaveWeight[k] * 0.18;
            }
            for (int k = 0; k < OctaveCount; k++)
            {
                octaveWeight[k] /= Math.Sqrt(variance[octaveGroup[k]]);
            }
        }

        /// <summary>Computes the grey levels of one grab (8 bits, row by row).</summary>
        public byte[] Render(GrabView view)
        {
            int width = view.Width;
            int height = view.Height;
            var values = new float[width * height];
            var table = MixTable(view.Phase);

            double p = view.PixelSize;
            double cos = Math.Cos(view.AngleRad);
            double sin = Math.Sin(view.AngleRad);
            // Sample-frame step per pixel to the right (x) and per row down (y: image up is +y of the sample).
            double exX = p * cos, exY = p * sin;
            double eyX = p * sin, eyY = -p * cos;
            double x0 = view.CenterX - (width / 2.0 - 0.5) * exX - (height / 2.0 - 0.5) * eyX;
            double y0 = view.CenterY - (width / 2.0 - 0.5) * exY - (height / 2.0 - 0.5) * eyY;

            // Octaves finer than two pixels average out; octaves much coarser than the field are nearly linear
            // over it, so they are taken at the field's corners and interpolated.
            double extent = Math.Max(width, height) * p;
            int firstFine = OctaveCount;
            int endFine = OctaveCount;
            for (int k = 0; k < OctaveCount; k++)
            {
                if (octaveScale[k] <= 16 * extent && firstFine == OctaveCount)
                {
                    firstFine = k;
                }
                if (octaveScale[k] < 2 * p)
                {
                    endFine = k;
                    break;
                }
            }
            if (endFine < firstFine)
            {
                endFine = firstFine;
            }

            double x1 = x0 + (width - 1) * exX, y1 = y0 + (width - 1) * exY;
            double x2 = x0 + (height - 1) * eyX, y2 = y0 + (height - 1) * eyY;
            double x3 = x1 + (height - 1) * eyX, y3 = y1 + (height - 1) * eyY;
            var c00 = CoarseSums(table, firstFine, x0, y0);
            var c10 = CoarseSums(table, firstFine, x1, y1);
            var c01 = CoarseSums(table, firstFine, x2, y2);
            var c11 = CoarseSums(table, firstFine, x3, y3);

            Parallel.For(0, height, j =>
            {
                var rows = new double[Groups][];
                double ty = height > 1 ? (double)j / (height - 1) : 0;
                for (int g = 0; g < Groups; g++)
                {
                    var row = rows[g] = new double[width];
                    double left = c00[g] + (c01[g] - c00[g]) * ty;
                    double right = c10[g] + (c11[g] - c10[g]) * ty;
                    for (int i = 0; i < width; i++)
                    {
                        double tx = width > 1 ? (double)i / (width - 1) : 0;
                        row[i] = left + (right - left) * tx;
                    }
                }

                double rx = x0 + j * eyX;
                double ry = y0 + j * eyY;
                for (int k = firstFine; k < endFine; k++)
                {
                    Lattice(k, rx, ry, out double gx, out double gy);
                    double s = 1.0 / octaveScale[k];
                    double dgx = (octaveCos[k] * exX - octaveSin[k] * exY) * s;
                    double dgy = (octaveSin[k] * exX + octaveCos[k] * exY) * s;
                    int seed = octaveSeed[k];
                    double weight = octaveWeight[k];
                    var row = rows[octaveGroup[k]];
                    for (int i = 0; i < width; i++)
                    {
                        row[i] += weight * Noise(table, seed, gx, gy);
                        gx += dgx;
                        gy += dgy;
                    }
                }

                int offset = j * width;
                double px = rx, py = ry;
                var coarse = rows[0];
                var middle = rows[1];
                var fine = rows[2];
                for (int i = 0; i < width; i++)
                {
                    double v = Grey(coarse[i], middle[i], fine[i], px, py);
                    if (view.Debris)
                    {
                        v = AddDebris(v, view, px, py);
                    }
                    values[offset + i] = (float)v;
                    px += exX;
                    py += exY;
                }
            });

            if (view.BlurSigmaPixels > 0.3)
            {
                GaussianBlur(values, width, height, Math.Min(view.BlurSigmaPixels, Math.Max(width, height) / 4.0));
            }

            var pixels = new byte[width * height];
            double gain = 2 * view.Contrast;
            Parallel.For(0, height, j =>
            {
                uint state = (uint)(view.NoiseSeed * 7919 + j * 104729 + 1) | 1u;
                int offset = j * width;
                for (int i = 0; i < width; i++)
                {
                    double v = view.Signal ? values[offset + i] : 0;
                    v = (v - 0.5) * gain + view.Brightness;
                    if (view.NoiseSigma > 0)
                    {
                        // Sum of four uniforms: close to a gaussian with the given deviation.
                        double u = NextUniform(ref state) + NextUniform(ref state) + NextUniform(ref state) + NextUniform(ref state) - 2.0;
                        v += u * view.NoiseSigma * 1.7320508;
                    }
                    int level = (int)Math.Round(v * 255);
                    pixels[offset + i] = (byte)(level < 0 ? 0 : level > 255 ? 255 : level);
                }
            });
            return pixels;
        }

        private double[] MixTable(double phase)
        {
            double c = Math.Cos(phase);
            double s = Math.Sin(phase);
            var table = new double[TableSize];
            for (int i = 0; i < TableSize; i++)
            {
                table[i] = tableA[i] * c + tableB[i] * s;
            }
            return table;
        }

        private double[] CoarseSums(double[] table, int endOctave, double x, double y)
        {
            var f = new double[Groups];
            for (int k = 0; k < endOctave; k++)
            {
                Lattice(k, x, y, out double gx, out double gy);
                f[octaveGroup[k]] += octaveWeight[k] * Noise(table, octaveSeed[k], gx, gy);
            }
            return f;
        }

        private void Lattice(int k, double x, double y, out double gx, out double gy)
        {
            double s = 1.0 / octaveScale[k];
            gx = (octaveCos[k] * x - octaveSin[k] * y) * s + octaveOffsetX[k];
            gy = (octaveSin[k] * x + octaveCos[k] * y) * s + octaveOffsetY[k];
        }

        /// <summary>Grey level from the three normalized noise groups; the holder outside the sample is dark.</summary>
        private double Grey(double coarse, double middle, double fine, double x, double y)
        {
            double dx = x - centerX;
            double dy = y - centerY;
            if (dx * dx + dy * dy > radius * radius)
            {
                return 0.12 + 0.02 * coarse;
            }
            return 0.5 + 0.1 * coarse + 0.22 * Steep(3 * middle) + 0.12 * Steep(3 * fine);
        }

        // Close to tanh, cheaper.
        private static double Steep(double x)
        {
            if (x >= 3)
            {
                return 1;
            }
            if (x <= -3)
            {
                return -1;
            }
            double x2 = x * x;
            return x * (27 + x2) / (27 + 9 * x2);
        }

        private double AddDebris(double v, GrabView view, double x, double y)
        {
            double dx = x - view.DebrisX;
            double dy = y - view.DebrisY;
            double r = view.DebrisRadius;
            double d2 = dx * dx + dy * dy;
            if (d2 > 1.44 * r * r)
            {
                return v;
            }
            // A lumpy bright particle: its edge wobbles with a coarse noise at a third of its size.
            double wobble = 0.15 * Noise(tableA, 12345, dx * 3 / r + 17.3, dy * 3 / r + 4.1);
            double d = Math.Sqrt(d2) / r + wobble;
            if (d >= 1)
            {
                return v;
            }
            double edge = d > 0.85 ? (1 - d) / 0.15 : 1;
            double bright = 0.9 + 0.05 * Noise(tableB, 54321, dx * 12 / r, dy * 12 / r);
            return v + (bright - v) * edge;
        }

        private static double Noise(double[] table, int seed, double gx, double gy)
        {
            int ix = (int)gx;
            if (gx < ix)
            {
                ix--;
            }
            int iy = (int)gy;
            if (gy < iy)
            {
                iy--;
            }
            double fx = gx - ix;
            double fy = gy - iy;
            double sx = fx * fx * (3 - 2 * fx);
            double sy = fy * fy * (3 - 2 * fy);
            double v00 = table[Hash(ix, iy, seed)];
            double v10 = table[Hash(ix + 1, iy, seed)];
            double v01 = table[Hash(ix, iy + 1, seed)];
            double v11 = table[Hash(ix + 1, iy + 1, seed)];
            double a = v00 + (v10 - v00) * sx;
            double b = v01 + (v11 - v01) * sx;
            return a + (b - a) * sy;
        }

        private static int Hash(int x, int y, int seed)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (int)(h & (TableSize - 1));
            }
        }

        private static double NextUniform(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state / 4294967296.0;
        }

        /// <summary>Gaussian blur approximated by three box blurs in each direction.</summary>
        private static void GaussianBlur(float[] values, int width, int height, double sigma)
        {
            int boxes = 3;
            double ideal = Math.Sqrt(12 * sigma * sigma / boxes + 1);
            int lower = (int)Math.Floor(ideal);
            if (lower % 2 == 0)
            {
                lower--;
            }
            int upper = lower + 2;
            int countLower = (int)Math.Round((12 * sigma * sigma - boxes * lower * lower - 4 * boxes * lower - 3 * boxes) / (-4.0 * lower - 4));
            for (int b = 0; b < boxes; b++)
            {
                int size = b < countLower ? lower : upper;
                int r = (size - 1) / 2;
                if (r < 1)
                {
                    continue;
                }
                BoxRows(values, width, height, r);
                BoxColumns(values, width, height, r);
            }
        }

        private static void BoxRows(float[] values, int width, int height, int r)
        {
            Parallel.For(0, height, j =>
            {
                int offset = j * width;
                var line = new float[width];
                Array.Copy(values, offset, line, 0, width);
                BoxLine(line, values, offset, 1, width, r);
            });
        }

        private static void BoxColumns(float[] values, int width, int height, int r)
        {
            Parallel.For(0, width, i =>
            {
                var line = new float[height];
                for (int j = 0; j < height; j++)
                {
                    line[j] = values[j * width + i];
                }
                BoxLine(line, values, i, width, height, r);
            });
        }

        // Running mean over 2r+1 samples, the edge sample repeated beyond the ends.
        private static void BoxLine(float[] line, float[] target, int start, int stride, int length, int r)
        {
            double scale = 1.0 / (2 * r + 1);
            double sum = 0;
            for (int k = -r; k <= r; k++)
            {
                sum += line[Clamp(k, length)];
            }
            for (int n = 0; n < length; n++)
            {
                target[start + n * stride] = (float)(sum * scale);
                sum += line[Clamp(n + r + 1, length)] - line[Clamp(n - r, length)];
            }
        }

        private static int Clamp(int index, int length)
        {
            return index < 0 ? 0 : index >= length ? length - 1 : index;
        }
    }
}
