// Stand-in for the host application (Maps / Perseus): the host's part of the project file (tile layer geometry, surface analysis area).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Maps.Plugins.Data
{
    public partial class ProjectFile
    {
        /// <summary>A Guid that stays the same between loads: the MD5 of the text read as a Guid.</summary>
        public static Guid GuidFromName(string text)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }
    }

    public partial class TileLayerData
    {
        private Guid? guid;

        /// <summary>The layer's Guid; when the project file gives none, derived from the name (stable between loads).</summary>
        public Guid Guid
        {
            get => guid ?? ProjectFile.GuidFromName("TileLayer:" + Name);
            set => guid = value;
        }

        public string Name { get; set; } = "Tile set";

        /// <summary>Centre of the tile set on the stage, meters.</summary>
        public double OriginX { get; set; }

        public double OriginY { get; set; }

        /// <summary>Stage height, meters; left out when the layer has none.</summary>
        public double? OriginZ { get; set; }

        /// <summary>Scan rotation, degrees.</summary>
        public double ScanRotation { get; set; }

        public int Columns { get; set; } = 1;

        public int Rows { get; set; } = 1;

        /// <summary>Overlap of neighbouring tiles, fraction of the tile (0.1 = 10 %).</summary>
        public double OverlapX { get; set; } = 0.1;

        public double OverlapY { get; set; } = 0.1;

        /// <summary>Horizontal field width of one tile, meters.</summary>
        public double TileHfw { get; set; } = 100e-6;

        public int TilePixelWidth { get; set; } = 1024;

        public int TilePixelHeight { get; set; } = 768;

        /// <summary>Raster, Serpentine, SpiralInward or SpiralOutward.</summary>
        public string TileAcquisitionOrder { get; set; } = "Raster";

        public int FirstPlaneIndex { get; set; }

        /// <summary>Tiles left out of the acquisition (all others are queued).</summary>
        public List<TileIndexData> TilesNotQueued { get; set; } = new List<TileIndexData>();
    }

    /// <summary>Column and row of one tile of a tile layer.</summary>
    public class TileIndexData
    {
        public int Column { get; set; }

        public int Row { get; set; }
    }

    public partial class SurfaceAnalysisAreaData
    {
        private Guid? guid;

        /// <summary>The area's Guid; when the project file gives none, derived from the name (stable between loads).</summary>
        public Guid Guid
        {
            get => guid ?? ProjectFile.GuidFromName("SurfaceAnalysisArea:" + Name);
            set => guid = value;
        }

        public string Name { get; set; } = "Surface analysis area";

        /// <summary>Centre of the area on the stage, meters.</summary>
        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>Size of the area, meters.</summary>
        public double Width { get; set; } = 100e-6;

        public double Height { get; set; } = 100e-6;

        /// <summary>Rotation, degrees.</summary>
        public double Rotation { get; set; }
    }
}
