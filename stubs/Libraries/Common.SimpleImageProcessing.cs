// Stand-in for the maker's libraries: Common.SimpleImageProcessing
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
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

        internal Img(int width, int height, float[] data = null)
        {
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

        // TODO: real (TIFF, JPEG, ...); the stand-in reads the binary PGM written by the stand-in savers, null otherwise.
        public static Img Load(string path)
        {
            if (!PnmFormat.TryReadGray(path, out var w, out var h, out var pixels))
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

        // TODO: real (JPEG by extension); the stand-in writes a binary PPM.
        public void Save(string path)
        {
            PnmFormat.WriteRgb(path, width, height, rgb);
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

    public class RegistrationInfo
    {
        public bool Successfull { get; internal set; }

        public Vector ShiftInPixels { get; internal set; }

        public Vector ShiftInMeters { get; internal set; }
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
        // TODO: real (TIFF/JPEG by extension); the stand-in writes a binary PGM.
        public static void Save(AdornedImage image, string path)
        {
            AdornedImageIO.Save(path, image);
        }
    }

    public static class ImgFormatExporter
    {
        // TODO: real (TIFF/JPEG by extension); the stand-in writes a binary PGM (values clamped to 0..255).
        public static void Save(Img img, string path)
        {
            PnmFormat.WriteGray(path, img.width, img.height, img.ToBytes());
        }
    }

    public static class ImgFilter
    {
        // Box blur of the given radius (stand-in for a Gaussian), in place.
        public static Img Blur(Img img, float radius)
        {
            var r = (int)Math.Round(radius);
            if (r <= 0 || img.width == 0 || img.height == 0)
            {
                return img;
            }
            var tmp = new float[img.data.Length];
            BoxPass(img.data, tmp, img.width, img.height, r, true);
            BoxPass(tmp, img.data, img.width, img.height, r, false);
            return img;
        }

        private static void BoxPass(float[] src, float[] dst, int width, int height, int r, bool horizontal)
        {
            int lines = horizontal ? height : width;
            int length = horizontal ? width : height;
            for (var line = 0; line < lines; line++)
            {
                for (var i = 0; i < length; i++)
                {
                    var sum = 0f;
                    for (var k = -r; k <= r; k++)
                    {
                        var j = Math.Min(length - 1, Math.Max(0, i + k));
                        sum += horizontal ? src[line * width + j] : src[j * width + line];
                    }
                    var index = horizontal ? line * width + i : i * width + line;
                    dst[index] = sum / (2 * r + 1);
                }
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
        // Nearest-neighbour resize to the given width keeping the aspect ratio, in place.
        public static Img Resize(Img img, int newWidth)
        {
            if (newWidth <= 0 || img.width <= 0 || img.height <= 0 || newWidth == img.width)
            {
                return img;
            }
            var newHeight = Math.Max(1, (int)Math.Round((double)img.height * newWidth / img.width));
            var resized = new float[newWidth * newHeight];
            for (var y = 0; y < newHeight; y++)
            {
                var sy = Math.Min(img.height - 1, y * img.height / newHeight);
                for (var x = 0; x < newWidth; x++)
                {
                    var sx = Math.Min(img.width - 1, x * img.width / newWidth);
                    resized[y * newWidth + x] = img.data[sy * img.width + sx];
                }
            }
            img.width = newWidth;
            img.height = newHeight;
            img.data = resized;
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

    public static class RegistrationX
    {
        // TODO: real (phase correlation); the stand-in reports a successful registration with zero shift.
        public static RegistrationInfo Register(Img reference, Img tested, int maxShiftPercent, Strategy strategy)
        {
            return new RegistrationInfo
            {
                Successfull = true,
                ShiftInPixels = new Vector(0, 0),
                ShiftInMeters = new Vector(0, 0)
            };
        }
    }

    public enum Strategy
    {
        Strategy_1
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

    public static class ImgStatistics
    {
        // TODO: real (windowed SSIM); the stand-in reports identical images: map of ones, similarity 1.
        public static double SsimMapFast(Img img1, Img img2, out Img ssimMap, float e1, float e2)
        {
            ssimMap = new Img(img1.width, img1.height);
            for (var i = 0; i < ssimMap.data.Length; i++)
            {
                ssimMap.data[i] = 1f;
            }
            return 1.0;
        }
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

    public class BlobFinderAlg
    {
        // TODO: real (hysteresis thresholding and connected components); the stand-in finds no blobs.
        public Dictionary<int, Blob> FindAllBlobs(Img img, out Img mask, float threshold1, float threshold2)
        {
            mask = new Img(img.width, img.height);
            return new Dictionary<int, Blob>();
        }
    }

    public static class ImageUtils
    {
        // Nearest-neighbour scaling; the metadata is shared with the source image.
        public static AdornedImage Scale(AdornedImage image, int width, int height)
        {
            var src = image.Image;
            var pixels = new byte[width * height];
            for (var y = 0; y < height; y++)
            {
                var sy = Math.Min(src.Size.Height - 1, y * src.Size.Height / height);
                for (var x = 0; x < width; x++)
                {
                    var sx = Math.Min(src.Size.Width - 1, x * src.Size.Width / width);
                    pixels[y * width + x] = src.Pixels[sy * src.Size.Width + sx];
                }
            }
            return new AdornedImage(new RawImage(width, height, pixels), image.Metadata);
        }

        public static AdornedImage MakeThumbNail(AdornedImage image, int width)
        {
            var size = image.Image.Size;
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
}
