// Stand-in for the host application (Maps / Perseus): a tile layer (the grid of tiles the user placed) and its tiles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Common.Quantities;

namespace Maps.Plugins.Interfaces
{
    /// <summary>A tile layer built from the project file; records permission, tile queue and acquisition changes.</summary>
    public class TileLayer : Recorder, ITileLayer, INotifyPropertyChanged
    {
        private readonly object sync = new object();
        private string displayName;
        private LayerPermission permissions = LayerPermission.ReadTransfer | LayerPermission.ReadProcess | LayerPermission.WriteData
            | LayerPermission.Context | LayerPermission.Rename | LayerPermission.Delete | LayerPermission.DuplicateWithMea;
        private bool hasAcquiredTiles;
        private Length tileHfw;
        private int tilePixelWidth;
        private int tilePixelHeight;

        public TileLayer(TileLayerData data)
        {
            Guid = data.Guid;
            displayName = data.Name;
            Origin = new Position(data.OriginX, data.OriginY, data.OriginZ);
            ScanRotation = new Angle(data.ScanRotation * Math.PI / 180.0);
            ColumnCount = data.Columns;
            RowCount = data.Rows;
            OverlapX = data.OverlapX;
            OverlapY = data.OverlapY;
            tileHfw = new Length(data.TileHfw);
            tilePixelWidth = data.TilePixelWidth;
            tilePixelHeight = data.TilePixelHeight;
            TileAcquisitionOrder = string.IsNullOrEmpty(data.TileAcquisitionOrder)
                ? AcquisitionOrder.Raster
                : (AcquisitionOrder)Enum.Parse(typeof(AcquisitionOrder), data.TileAcquisitionOrder, true);
            FirstPlaneIndex = data.FirstPlaneIndex;

            var tiles = new TileMetadataCollection(ColumnCount, RowCount, Record);
            foreach (var index in data.TilesNotQueued ?? new List<TileIndexData>())
            {
                tiles.SetQueuedSilently(index.Column, index.Row, false);
            }

            Tiles = tiles;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<string> DataSizeParameterChanged;

        public Guid Guid { get; }

        public string DisplayName
        {
            get => displayName;
            set
            {
                if (displayName == value) return;
                Record($"Tile layer '{displayName}' renamed to '{value}'");
                displayName = value;
                OnPropertyChanged();
            }
        }

        public LayerPermission Permissions
        {
            get { lock (sync) { return permissions; } }
            set
            {
                LayerPermission old;
                lock (sync)
                {
                    old = permissions;
                    permissions = value;
                }

                if (old == value) return;
                Record($"Tile layer '{DisplayName}' permissions: {old} -> {value}");
                OnPropertyChanged();
            }
        }

        /// <summary>Set by the SEM plug-in's side once tiles of this layer have been acquired.</summary>
        public bool HasAcquiredTiles
        {
            get => hasAcquiredTiles;
            set
            {
                if (hasAcquiredTiles == value) return;
                hasAcquiredTiles = value;
                Record($"Tile layer '{DisplayName}' has acquired tiles: {value}");
                OnPropertyChanged();
            }
        }

        public Position Origin { get; }
        public Angle ScanRotation { get; }
        public int ColumnCount { get; }
        public int RowCount { get; }
        public double OverlapX { get; }
        public double OverlapY { get; }
        public AcquisitionOrder TileAcquisitionOrder { get; }
        public ITileMetadataCollection Tiles { get; }
        public int FirstPlaneIndex { get; }

        /// <summary>Field width of one tile; a change changes the data size.</summary>
        public Length TileHfw
        {
            get => tileHfw;
            set
            {
                if (tileHfw.Meters == value.Meters) return;
                tileHfw = value;
                OnDataSizeParameterChanged();
            }
        }

        public int TilePixelWidth
        {
            get => tilePixelWidth;
            set
            {
                if (tilePixelWidth == value) return;
                tilePixelWidth = value;
                OnDataSizeParameterChanged();
            }
        }

        public int TilePixelHeight
        {
            get => tilePixelHeight;
            set
            {
                if (tilePixelHeight == value) return;
                tilePixelHeight = value;
                OnDataSizeParameterChanged();
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }

        private void OnDataSizeParameterChanged([CallerMemberName] string name = null)
        {
            Record($"Tile layer '{DisplayName}' {name} changed");
            OnPropertyChanged(name);
            DataSizeParameterChanged?.Invoke(this, name);
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>One tile of a tile layer: its place in the grid and whether it is queued for acquisition.</summary>
    public class TileMetadata : ITileMetadata
    {
        private readonly Action<string> record;
        private bool queued = true;

        public TileMetadata(int column, int row, Action<string> record = null)
        {
            Column = column;
            Row = row;
            this.record = record;
        }

        public int Column { get; }
        public int Row { get; }

        public bool Queued
        {
            get => queued;
            set
            {
                if (queued == value) return;
                queued = value;
                record?.Invoke($"Tile ({Column}, {Row}) queued: {value}");
            }
        }

        internal void SetQueuedSilently(bool value)
        {
            queued = value;
        }
    }

    /// <summary>The tiles of a tile layer, enumerated row by row.</summary>
    public class TileMetadataCollection : ITileMetadataCollection
    {
        private readonly TileMetadata[,] tiles;

        public TileMetadataCollection(int columns, int rows, Action<string> record = null)
        {
            tiles = new TileMetadata[columns, rows];
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    tiles[column, row] = new TileMetadata(column, row, record);
                }
            }
        }

        public ITileMetadata this[int column, int row] => tiles[column, row];

        public IEnumerator<ITileMetadata> GetEnumerator()
        {
            for (var row = 0; row < tiles.GetLength(1); row++)
            {
                for (var column = 0; column < tiles.GetLength(0); column++)
                {
                    yield return tiles[column, row];
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void SetQueuedSilently(int column, int row, bool queued)
        {
            tiles[column, row].SetQueuedSilently(queued);
        }
    }
}
