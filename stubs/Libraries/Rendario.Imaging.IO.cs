// Stand-in for the maker's libraries: Rendario.Imaging.IO
using System;
using System.IO;
using System.Text;
using Rendario.Common.Metadata;

namespace Rendario.Imaging.IO
{
    public static class AdornedImageIO
    {
        // TODO: real (TIFF with metadata); the stand-in writes a binary PGM whatever the extension.
        public static void Save(string path, AdornedImage image)
        {
            var raw = image?.Image;
            if (raw == null)
            {
                return;
            }
            PnmFormat.WriteGray(path, raw.Size.Width, raw.Size.Height, raw.Pixels);
        }

        // TODO: real (TIFF with metadata); the stand-in reads what Save writes, null otherwise.
        public static AdornedImage Load(string path)
        {
            if (!PnmFormat.TryReadGray(path, out var width, out var height, out var pixels))
            {
                return null;
            }
            return new AdornedImage(new RawImage(width, height, pixels), new MetadataQuantified());
        }
    }

    // Binary PGM (P5, gray) and PPM (P6, RGB), 8 bits per sample.
    internal static class PnmFormat
    {
        internal static void WriteGray(string path, int width, int height, byte[] pixels)
        {
            Write(path, "P5", width, height, pixels);
        }

        internal static void WriteRgb(string path, int width, int height, byte[] rgb)
        {
            Write(path, "P6", width, height, rgb);
        }

        internal static bool TryReadGray(string path, out int width, out int height, out byte[] pixels)
        {
            width = 0;
            height = 0;
            pixels = null;
            if (!File.Exists(path))
            {
                return false;
            }

            var bytes = File.ReadAllBytes(path);
            var pos = 0;
            var magic = NextToken(bytes, ref pos);
            if (magic != "P5" && magic != "P6")
            {
                return false;
            }
            if (!int.TryParse(NextToken(bytes, ref pos), out width)
                || !int.TryParse(NextToken(bytes, ref pos), out height)
                || !int.TryParse(NextToken(bytes, ref pos), out var maxValue)
                || width <= 0 || height <= 0 || maxValue <= 0 || maxValue > 255)
            {
                return false;
            }
            pos++; // single whitespace after the header

            var channels = magic == "P6" ? 3 : 1;
            if (bytes.Length - pos < width * height * channels)
            {
                return false;
            }

            pixels = new byte[width * height];
            for (var i = 0; i < pixels.Length; i++)
            {
                var sum = 0;
                for (var c = 0; c < channels; c++)
                {
                    sum += bytes[pos + i * channels + c];
                }
                pixels[i] = (byte)(sum * 255 / (channels * maxValue));
            }
            return true;
        }

        private static void Write(string path, string magic, int width, int height, byte[] data)
        {
            using (var stream = File.Create(path))
            {
                var header = Encoding.ASCII.GetBytes($"{magic}\n{width} {height}\n255\n");
                stream.Write(header, 0, header.Length);
                stream.Write(data, 0, data.Length);
            }
        }

        private static string NextToken(byte[] bytes, ref int pos)
        {
            while (pos < bytes.Length)
            {
                if (bytes[pos] == '#')
                {
                    while (pos < bytes.Length && bytes[pos] != '\n')
                    {
                        pos++;
                    }
                }
                else if (char.IsWhiteSpace((char)bytes[pos]))
                {
                    pos++;
                }
                else
                {
                    break;
                }
            }

            var start = pos;
            while (pos < bytes.Length && !char.IsWhiteSpace((char)bytes[pos]))
            {
                pos++;
            }
            return Encoding.ASCII.GetString(bytes, start, pos - start);
        }
    }
}
