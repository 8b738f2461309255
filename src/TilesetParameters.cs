/*
 * Describes a tile set's grid and overlaps and the scan settings of a single tile, and derives the
 * whole set's field of view from them. FromTileLayer fills the grid and the scan settings from a
 * host tile layer and leaves the flags unchanged.
 */
using System;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// Parameters of a tile set: its grid, overlaps, the scan set of a single tile and the acquisition flags.
    /// </summary>
    public class TilesetParameters
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A new instance is a 1×1 grid.
        /// </summary>
        public int Nx { get; set; } = 1;
        public int Ny { get; set; } = 1;
        public double OverlapX { get; set; }
        public double OverlapY { get; set; }
        public AqSetting ScanSetForSingleTile { get; set; }
        public int AcquireEveryNthCut { get; set; } = 1;
        public bool DoAcquisitionFlag { get; set; }
        public bool UseLongTermDriftCorrection { get; set; }
        public bool UseInitialCorrection { get; set; }
        public bool UseForDebrisAnalysis { get; set; }
        public bool UseForSSIMAnalysis { get; set; }

        /// <summary>
        /// Reading this, or either total below, requires ScanSetForSingleTile to be set first.
        /// </summary>
        public double TileHFV => ScanSetForSingleTile.HFV;
        /// <summary>
        /// Overlaps are fractions of a tile. Example: with Nx = 3, a tile HFV of 100 and OverlapX =
        /// 0.1, the total is 300 − 2·0.1·100 = 280. TotalVFV works the same way over Ny.
        /// </summary>
        public double TotalHFV => Nx * TileHFV - (Nx - 1) * OverlapX * TileHFV;
        public double TotalVFV => Ny * ScanSetForSingleTile.VFV - (Ny - 1) * OverlapY * ScanSetForSingleTile.VFV;

        /// <summary>
        /// Copies the guid, the name, the grid and the overlaps from the layer and converts the
        /// source acquisition parameters into the single-tile scan settings.
        /// </summary>
        public void FromTileLayer(ITileLayer tileLayer, ISemAcquisitionParameters sourceParams)
        {
            Guid = tileLayer.Guid;
            Name = tileLayer.DisplayName;
            Nx = tileLayer.ColumnCount;
            Ny = tileLayer.RowCount;
            OverlapX = tileLayer.OverlapX;
            OverlapY = tileLayer.OverlapY;
            ScanSetForSingleTile = sourceParams.ToAQSettings();
        }
    }
}
