// Stand-in for the maker's libraries: Rendario.Imaging.IO
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Rendario.Common.Metadata;

namespace Rendario.Imaging.IO
{
    public static class AdornedImageIO
    {
        // Sidecar holding the metadata (pixel size) next to the image: "<image file>.json".
        public const string MetadataFileSuffix = ".json";

        // Writes the image in the format its extension names (TIFF, JPEG or PNG, PNG otherwise)
        // and, when its pixel size is known, the metadata sidecar.
        public static void Save(string path, AdornedImage image)
        {
            var raw = image?.Image;
            if (raw == null)
            {
                return;
            }
            ImageFile.WriteGray(path, raw.Size.Width, raw.Size.Height, raw.Pixels);

            var metadataPath = path + MetadataFileSuffix;
            if (image.Metadata != null && image.Metadata.HasPixelSize)
            {
                File.WriteAllText(metadataPath, JsonConvert.SerializeObject(image.Metadata, Formatting.Indented));
            }
            else if (File.Exists(metadataPath))
            {
                File.Delete(metadataPath);
            }
        }

        // Reads any image System.Drawing can read (as grey) and its metadata sidecar if there is one; null when there is no file.
        public static AdornedImage Load(string path)
        {
            if (!ImageFile.TryReadGray(path, out var width, out var height, out var pixels))
            {
                return null;
            }
            var metadata = new MetadataQuantified();
            var metadataPath = path + MetadataFileSuffix;
            if (File.Exists(metadataPath))
            {
                metadata = JsonConvert.DeserializeObject<MetadataQuantified>(File.ReadAllText(metadataPath)) ?? metadata;
            }
            return new AdornedImage(new RawImage(width, height, pixels), metadata);
        }
    }

    // Image files through System.Drawing: the format comes from the extension
    // (.tif/.tiff TIFF, .jpg/.jpeg JPEG, .png and anything else PNG). Pixels are written as 24-bit RGB.
    internal static class ImageFile
    {
        private const long JpegQuality = 95;

        internal static void WriteGray(string path, int width, int height, byte[] pixels)
        {
            var rgb = new byte[pixels.Length * 3];
            for (var i = 0; i < pixels.Length; i++)
            {
                rgb[3 * i] = pixels[i];
                rgb[3 * i + 1] = pixels[i];
                rgb[3 * i + 2] = pixels[i];
            }
            WriteRgb(path, width, height, rgb);
        }

        // rgb: three bytes (red, green, blue) per pixel, row by row.
        internal static void WriteRgb(string path, int width, int height, byte[] rgb)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException($"Cannot write an empty image ({width}x{height}) to '{path}'.");
            }
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                try
                {
                    var row = new byte[data.Stride];
                    for (var y = 0; y < height; y++)
                    {
                        for (var x = 0; x < width; x++)
                        {
                            var i = 3 * (y * width + x);
                            row[3 * x] = rgb[i + 2]; // memory order is blue, green, red
                            row[3 * x + 1] = rgb[i + 1];
                            row[3 * x + 2] = rgb[i];
                        }
                        Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".tif":
                    case ".tiff":
                        bitmap.Save(path, ImageFormat.Tiff);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        var codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                        using (var parameters = new EncoderParameters(1))
                        {
                            parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                            bitmap.Save(path, codec, parameters);
                        }
                        break;
                    default:
                        bitmap.Save(path, ImageFormat.Png);
                        break;
                }
            }
        }

        // Grey value of each pixel: the mean of its red, green and blue. False when there is no such file.
        internal static bool TryReadGray(string path, out int width, out int height, out byte[] pixels)
        {
            width = 0;
            height = 0;
            pixels = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }

            using (var stream = File.OpenRead(path))
            using (var bitmap = new Bitmap(stream))
            {
                width = bitmap.Width;
                height = bitmap.Height;
                pixels = new byte[width * height];
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    var row = new byte[data.Stride];
                    for (var y = 0; y < height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                        for (var x = 0; x < width; x++)
                        {
                            pixels[y * width + x] = (byte)((row[3 * x] + row[3 * x + 1] + row[3 * x + 2] + 1) / 3);
                        }
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }
            return true;
        }
    }
}
