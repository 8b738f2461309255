// Stand-in for the maker's libraries: Common.SimpleImageProcessing (similarity map and blob finding)
using System;
using System.Collections.Generic;

namespace Common.SimpleImageProcessing
{
    public static class ImgStatistics
    {
        // Side of the square (box) window the local statistics are taken over.
        public const int SsimWindow = 7;

        // Structural similarity of two images over 7x7 windows (clipped at the borders), with
        // C1 = (e1 L)^2, C2 = (e2 L)^2 and L the range of values of both images. Returns the mean SSIM;
        // ssimMap holds the local SSIM clamped to 0..1 (1 = same), as large as the common part of the images.
        public static double SsimMapFast(Img img1, Img img2, out Img ssimMap, float e1, float e2)
        {
            var w = Math.Min(img1.width, img2.width);
            var h = Math.Min(img1.height, img2.height);
            ssimMap = new Img(w, h);
            if (w == 0 || h == 0)
            {
                return 0;
            }

            var min = float.MaxValue;
            var max = float.MinValue;
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var a = img1.data[y * img1.width + x];
                    var b = img2.data[y * img2.width + x];
                    min = Math.Min(min, Math.Min(a, b));
                    max = Math.Max(max, Math.Max(a, b));
                }
            }
            double range = max > min ? max - min : 1;
            var c1 = e1 * range * e1 * range;
            var c2 = e2 * range * e2 * range;

            // window sums of a, b, aa, bb, ab: column sums over the window's rows, moved down row by row
            var r = SsimWindow / 2;
            var columns = new double[5][];
            var prefix = new double[5][];
            for (var k = 0; k < 5; k++)
            {
                columns[k] = new double[w];
                prefix[k] = new double[w + 1];
            }
            for (var y = 0; y < Math.Min(h, r); y++)
            {
                AddRow(img1, img2, y, w, columns, 1);
            }

            double total = 0;
            for (var y = 0; y < h; y++)
            {
                if (y + r < h)
                {
                    AddRow(img1, img2, y + r, w, columns, 1);
                }
                if (y - r - 1 >= 0)
                {
                    AddRow(img1, img2, y - r - 1, w, columns, -1);
                }
                var rows = Math.Min(h - 1, y + r) - Math.Max(0, y - r) + 1;
                for (var k = 0; k < 5; k++)
                {
                    for (var x = 0; x < w; x++)
                    {
                        prefix[k][x + 1] = prefix[k][x] + columns[k][x];
                    }
                }
                for (var x = 0; x < w; x++)
                {
                    var x0 = Math.Max(0, x - r);
                    var x1 = Math.Min(w - 1, x + r) + 1;
                    double n = rows * (x1 - x0);
                    var ma = (prefix[0][x1] - prefix[0][x0]) / n;
                    var mb = (prefix[1][x1] - prefix[1][x0]) / n;
                    var va = (prefix[2][x1] - prefix[2][x0]) / n - ma * ma;
                    var vb = (prefix[3][x1] - prefix[3][x0]) / n - mb * mb;
                    var cov = (prefix[4][x1] - prefix[4][x0]) / n - ma * mb;
                    var ssim = (2 * ma * mb + c1) * (2 * cov + c2) / ((ma * ma + mb * mb + c1) * (va + vb + c2));
                    total += ssim;
                    ssimMap.data[y * w + x] = (float)Math.Max(0, Math.Min(1, ssim));
                }
            }
            return total / ((double)w * h);
        }

        private static void AddRow(Img img1, Img img2, int y, int w, double[][] columns, int sign)
        {
            for (var x = 0; x < w; x++)
            {
                double a = img1.data[y * img1.width + x];
                double b = img2.data[y * img2.width + x];
                columns[0][x] += sign * a;
                columns[1][x] += sign * b;
                columns[2][x] += sign * a * a;
                columns[3][x] += sign * b * b;
                columns[4][x] += sign * a * b;
            }
        }
    }

    public class BlobFinderAlg
    {
        // Hysteresis thresholding and 8-connected components: a blob starts at a pixel above the higher
        // threshold and grows through neighbouring pixels above the lower one (in DebrisEvaluator the map is
        // 255 * (1 - SSIM), so both thresholds are (1 - similarity threshold) * 255 and a larger value means
        // more different). Blobs are numbered from 1; mask is 1 on blob pixels and 0 elsewhere.
        public Dictionary<int, Blob> FindAllBlobs(Img img, out Img mask, float threshold1, float threshold2)
        {
            var high = Math.Max(threshold1, threshold2);
            var low = Math.Min(threshold1, threshold2);
            var w = img.width;
            var h = img.height;
            mask = new Img(w, h);
            var blobs = new Dictionary<int, Blob>();
            var visited = new bool[w * h];
            var stack = new Stack<int>();

            for (var start = 0; start < visited.Length; start++)
            {
                if (visited[start] || !(img.data[start] > high))
                {
                    continue;
                }
                var blob = new Blob();
                visited[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var i = stack.Pop();
                    var x = i % w;
                    var y = i / w;
                    blob.Points.Add(new Pt(x, y));
                    mask.data[i] = 1;
                    for (var ny = Math.Max(0, y - 1); ny <= Math.Min(h - 1, y + 1); ny++)
                    {
                        for (var nx = Math.Max(0, x - 1); nx <= Math.Min(w - 1, x + 1); nx++)
                        {
                            var j = ny * w + nx;
                            if (!visited[j] && img.data[j] > low)
                            {
                                visited[j] = true;
                                stack.Push(j);
                            }
                        }
                    }
                }
                blobs.Add(blobs.Count + 1, blob);
            }
            return blobs;
        }
    }
}
