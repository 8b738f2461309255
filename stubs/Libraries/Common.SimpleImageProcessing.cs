// Stand-in for the maker's libraries: Common.SimpleImageProcessing
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Common.SimpleImageProcessing
{
    // Grayscale image, one float per pixel, row by row. The processing functions work in place
    // and return the image they were given (callers clone first when they need the original).
    public class Img
    {
        public int width;
        public int height;
        public float[] data;

        public Img(int width, int height, float[] data = null)
        {
            if (data != null && data.Length != width * height)
            {
                throw new ArgumentException($"{data.Length} values given for a {width}x{height} image.", nameof(data));
            }
            this.width = width;
            this.height = height;
            this.data = data ?? new float[width * height];
        }

        public Img Clone()
        {
            return new Img(width, height, (float[])data.Clone());
        }

        public void Save(string path)
        {
            ImgFormatExporter.Save(this, path);
        }

        // Reads any image file System.Drawing can read, as grey values 0..255; null when there is no such file.
        public static Img Load(string path)
        {
            if (!ImageFile.TryReadGray(path, out var w, out var h, out var pixels))
            {
                return null;
            }
            return ImgAdornedTypeConvertor.FromBytes(w, h, pixels);
        }

        internal byte[] ToBytes()
        {
            var bytes = new byte[data.Length];
            for (var i = 0; i < data.Length; i++)
            {
                bytes[i] = ImgColor.ToByte(data[i]);
            }
            return bytes;
        }
    }

    public class ImgColor
    {
        private readonly int width;
        private readonly int height;
        private readonly byte[] rgb;

        public ImgColor(Img img)
        {
            width = img.width;
            height = img.height;
            rgb = new byte[width * height * 3];
            for (var i = 0; i < img.data.Length; i++)
            {
                var g = ToByte(img.data[i]);
                rgb[3 * i] = g;
                rgb[3 * i + 1] = g;
                rgb[3 * i + 2] = g;
            }
        }

        public void DrawLine(int x1, int y1, int x2, int y2, float r, float g, float b)
        {
            int dx = Math.Abs(x2 - x1), sx = x1 < x2 ? 1 : -1;
            int dy = -Math.Abs(y2 - y1), sy = y1 < y2 ? 1 : -1;
            var err = dx + dy;
            while (true)
            {
                if (x1 >= 0 && x1 < width && y1 >= 0 && y1 < height)
                {
                    var i = 3 * (y1 * width + x1);
                    rgb[i] = ToByte(r);
                    rgb[i + 1] = ToByte(g);
                    rgb[i + 2] = ToByte(b);
                }
                if (x1 == x2 && y1 == y2)
                {
                    break;
                }
                var e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x1 += sx;
                }
                if (e2 <= dx)
                {
                    err += dx;
                    y1 += sy;
                }
            }
        }

        // Writes the colour image in the format its extension names (TIFF, JPEG or PNG, PNG otherwise).
        public void Save(string path)
        {
            ImageFile.WriteRgb(path, width, height, rgb);
        }

        internal static byte ToByte(float value)
        {
            if (float.IsNaN(value) || value <= 0)
            {
                return 0;
            }
            return value >= 255 ? (byte)255 : (byte)(value + 0.5f);
        }
    }

    public class Blob
    {
        public List<Pt> Points { get; } = new List<Pt>();
    }

    // INI-like store: [section] lines followed by key=value lines.
    public class MetaData
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>();

        public static MetaData CreateFromStringINI(string text)
        {
            var metaData = new MetaData();
            var section = "";
            foreach (var rawLine in (text ?? "").Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq > 0)
                {
                    metaData.SetItem(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                }
            }
            return metaData;
        }

        public string SerializeToINI()
        {
            var sb = new StringBuilder();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section.Key).Append("]\r\n");
                foreach (var item in section.Value)
                {
                    sb.Append(item.Key).Append('=').Append(item.Value).Append("\r\n");
                }
            }
            return sb.ToString();
        }

        public bool TryGetItemInt(string section, string key, ref int value)
        {
            if (sections.TryGetValue(section, out var items)
                && items.TryGetValue(key, out var text)
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                value = parsed;
                return true;
            }
            return false;
        }

        public void SetItem(string section, string key, object value)
        {
            if (!sections.TryGetValue(section, out var items))
            {
                items = new Dictionary<string, string>();
                sections[section] = items;
            }
            items[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public static class ImageIO
    {
        // Writes the image in the format its extension names (TIFF, JPEG or PNG, PNG otherwise).
        public static void Save(AdornedImage image, string path)
        {
            AdornedImageIO.Save(path, image);
        }
    }

    public static class ImgFormatExporter
    {
        // Writes the image as 8-bit grey (values clamped to 0..255) in the format its extension names
        // (TIFF, JPEG or PNG, PNG otherwise).
        public static void Save(Img img, string path)
        {
            ImageFile.WriteGray(path, img.width, img.height, img.ToBytes());
        }
    }

    public static class ImgFilter
    {
        // Gaussian blur with standard deviation radius (pixels), separable, edges extended; in place.
        public static Img Blur(Img img, float radius)
        {
            if (!(radius > 0) || img.width == 0 || img.height == 0)
            {
                return img;
            }
            var kernel = GaussianKernel(radius);
            var tmp = new float[img.data.Length];
            Convolve(img.data, tmp, img.width, img.height, kernel, true);
            Convolve(tmp, img.data, img.width, img.height, kernel, false);
            return img;
        }

        // Normalized weights for offsets -half..half, half = ceil(3 sigma).
        private static float[] GaussianKernel(float sigma)
        {
            var half = (int)Math.Ceiling(3 * sigma);
            var kernel = new float[2 * half + 1];
            var sum = 0.0;
            for (var k = -half; k <= half; k++)
            {
                var w = Math.Exp(-0.5 * k * k / (sigma * sigma));
                kernel[k + half] = (float)w;
                sum += w;
            }
            for (var i = 0; i < kernel.Length; i++)
            {
                kernel[i] = (float)(kernel[i] / sum);
            }
            return kernel;
        }

        // Rows are independent: they are done in parallel.
        private static void Convolve(float[] src, float[] dst, int width, int height, float[] kernel, bool horizontal)
        {
            var half = kernel.Length / 2;
            if (horizontal)
            {
                Parallel.For(0, height, () => new float[width + 2 * half], (y, state, line) =>
                {
                    for (var i = -half; i < width + half; i++)
                    {
                        line[i + half] = src[y * width + Math.Min(width - 1, Math.Max(0, i))];
                    }
                    for (var x = 0; x < width; x++)
                    {
                        var sum = 0f;
                        for (var k = 0; k < kernel.Length; k++)
                        {
                            sum += kernel[k] * line[x + k];
                        }
                        dst[y * width + x] = sum;
                    }
                    return line;
                }, line => { });
            }
            else
            {
                Parallel.For(0, height, y =>
                {
                    var row = y * width;
                    Array.Clear(dst, row, width);
                    for (var k = 0; k < kernel.Length; k++)
                    {
                        var source = Math.Min(height - 1, Math.Max(0, y + k - half)) * width;
                        var weight = kernel[k];
                        for (var x = 0; x < width; x++)
                        {
                            dst[row + x] += weight * src[source + x];
                        }
                    }
                });
            }
        }
    }

    public class ImageArea
    {
        public ImageArea(int width, int height)
            : this(0, 0, width, height)
        {
        }

        private ImageArea(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        internal int X { get; }
        internal int Y { get; }
        public int Width { get; }
        public int Height { get; }

        // The part of the area that stays inside it after shifting it by (dx, dy).
        public static ImageArea ShiftAndCrop(ImageArea area, int dx, int dy)
        {
            return new ImageArea(
                area.X + Math.Max(0, dx),
                area.Y + Math.Max(0, dy),
                Math.Max(0, area.Width - Math.Abs(dx)),
                Math.Max(0, area.Height - Math.Abs(dy)));
        }
    }

    public static class ImgMath
    {
        public static Img ScaleAndAddValue(Img img, float scale, float add)
        {
            for (var i = 0; i < img.data.Length; i++)
            {
                img.data[i] = img.data[i] * scale + add;
            }
            return img;
        }

        public static Img ClampValues(Img img, float min, float max)
        {
            for (var i = 0; i < img.data.Length; i++)
            {
                img.data[i] = Math.Min(max, Math.Max(min, img.data[i]));
            }
            return img;
        }
    }

    public static class ImgGeometry
    {
        // Resize to the given width keeping the aspect ratio (area average when shrinking, linear when enlarging), in place.
        public static Img Resize(Img img, int newWidth)
        {
            if (newWidth <= 0 || img.width <= 0 || img.height <= 0 || newWidth == img.width)
            {
                return img;
            }
            var newHeight = Math.Max(1, (int)Math.Round((double)img.height * newWidth / img.width));
            img.data = Resampling.Resample(img.data, img.width, img.height, newWidth, newHeight);
            img.width = newWidth;
            img.height = newHeight;
            return img;
        }

        // Crops the image to the area (clipped to the image), in place.
        public static Img SubImage(Img img, ImageArea area)
        {
            var x0 = Math.Max(0, area.X);
            var y0 = Math.Max(0, area.Y);
            var w = Math.Max(0, Math.Min(img.width, area.X + area.Width) - x0);
            var h = Math.Max(0, Math.Min(img.height, area.Y + area.Height) - y0);
            var cropped = new float[w * h];
            for (var y = 0; y < h; y++)
            {
                Array.Copy(img.data, (y0 + y) * img.width + x0, cropped, y * w, w);
            }
            img.width = w;
            img.height = h;
            img.data = cropped;
            return img;
        }
    }

    public struct Pt
    {
        public Pt(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }
    }

    public static class ImgDrawing
    {
        // Copies source into target with its top-left corner at position (clipped).
        public static void DrawImage(Img target, Pt position, Img source)
        {
            for (var y = 0; y < source.height; y++)
            {
                var ty = y + position.Y;
                if (ty < 0 || ty >= target.height)
                {
                    continue;
                }
                for (var x = 0; x < source.width; x++)
                {
                    var tx = x + position.X;
                    if (tx >= 0 && tx < target.width)
                    {
                        target.data[ty * target.width + tx] = source.data[y * source.width + x];
                    }
                }
            }
        }
    }

    public static class ImageUtils
    {
        // Scales the image to width x height pixels (area average when shrinking, linear when enlarging);
        // the pixel size in the metadata follows.
        public static AdornedImage Scale(AdornedImage image, int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(width), $"Cannot scale an image to {width}x{height} pixels.");
            }
            var src = image.Image;
            var values = new float[src.Pixels.Length];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = src.Pixels[i];
            }
            var scaled = Resampling.Resample(values, src.Size.Width, src.Size.Height, width, height);
            var pixels = new byte[scaled.Length];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = ImgColor.ToByte(scaled[i]);
            }
            var metadata = (image.Metadata ?? new MetadataQuantified()).Resampled(
                (double)width / Math.Max(1, src.Size.Width), (double)height / Math.Max(1, src.Size.Height));
            return new AdornedImage(new RawImage(width, height, pixels), metadata);
        }

        // The image scaled to the given width (a copy when it is not wider), keeping its aspect ratio.
        public static AdornedImage MakeThumbNail(AdornedImage image, int width)
        {
            var size = image.Image.Size;
            width = Math.Min(width, size.Width);
            var height = Math.Max(1, (int)Math.Round((double)size.Height * width / Math.Max(1, size.Width)));
            return Scale(image, width, height);
        }
    }

    public static class ImgAdornedTypeConvertor
    {
        public static Img CreateFromRawImage(RawImage image)
        {
            return FromBytes(image.Size.Width, image.Size.Height, image.Pixels);
        }

        public static Img CreateFrom(AdornedImage image)
        {
            return CreateFromRawImage(image.Image);
        }

        // Values are rounded and clamped to 0..255.
        public static RawImage CreateRawImage(Img img)
        {
            return new RawImage(img.width, img.height, img.ToBytes());
        }

        public static AdornedImage CreateAdornedImage(Img img, MetadataQuantified metadata = null)
        {
            return new AdornedImage(CreateRawImage(img), metadata ?? new MetadataQuantified());
        }

        internal static Img FromBytes(int width, int height, byte[] pixels)
        {
            var img = new Img(width, height);
            for (var i = 0; i < img.data.Length; i++)
            {
                img.data[i] = pixels[i];
            }
            return img;
        }
    }

    // Separable resampling of a grey image: area average when shrinking, linear interpolation when enlarging.
    internal static class Resampling
    {
        internal static float[] Resample(float[] src, int width, int height, int newWidth, int newHeight)
        {
            var rows = new float[newWidth * height];
            var weightsX = Weights(width, newWidth);
            for (var y = 0; y < height; y++)
            {
                Apply(src, y * width, 1, weightsX, rows, y * newWidth, 1);
            }
            var result = new float[newWidth * newHeight];
            var weightsY = Weights(height, newHeight);
            for (var x = 0; x < newWidth; x++)
            {
                Apply(rows, x, newWidth, weightsY, result, x, newWidth);
            }
            return result;
        }

        private static void Apply(float[] src, int srcStart, int srcStep, List<KeyValuePair<int, float>>[] weights, float[] dst, int dstStart, int dstStep)
        {
            for (var j = 0; j < weights.Length; j++)
            {
                var sum = 0f;
                foreach (var w in weights[j])
                {
                    sum += w.Value * src[srcStart + w.Key * srcStep];
                }
                dst[dstStart + j * dstStep] = sum;
            }
        }

        // For each of the m output samples, the source samples (of n) it is made of and their weights.
        private static List<KeyValuePair<int, float>>[] Weights(int n, int m)
        {
            var weights = new List<KeyValuePair<int, float>>[m];
            var scale = (double)n / m;
            for (var j = 0; j < m; j++)
            {
                var list = new List<KeyValuePair<int, float>>();
                if (m <= n)
                {
                    var from = j * scale;
                    var to = (j + 1) * scale;
                    for (var i = (int)Math.Floor(from); i < Math.Min(n, (int)Math.Ceiling(to)); i++)
                    {
                        var cover = Math.Min(to, i + 1) - Math.Max(from, i);
                        if (cover > 0)
                        {
                            list.Add(new KeyValuePair<int, float>(i, (float)(cover / scale)));
                        }
                    }
                }
                else
                {
                    var position = Math.Min(n - 1, Math.Max(0, (j + 0.5) * scale - 0.5));
                    var i0 = (int)Math.Floor(position);
                    var i1 = Math.Min(n - 1, i0 + 1);
                    var t = (float)(position - i0);
                    list.Add(new KeyValuePair<int, float>(i0, 1 - t));
                    if (i1 != i0)
                    {
                        list.Add(new KeyValuePair<int, float>(i1, t));
                    }
                }
                weights[j] = list;
            }
            return weights;
        }
    }
}
