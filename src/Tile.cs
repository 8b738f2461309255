using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.DataStructures.EarlyTermination;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// Defines a tile as part of a large overview or tile acquisition which is acquired using specified acquistion settings, 
    /// </summary>
    public class Tile {
        /// <summary>
        /// Set by Tileset.AddTile when the tile is added.
        /// </summary>
        public Tileset ParentTileset { get; set; }

        /// <summary>
        /// scanset used to acquire this tile. It is used in every stage of the whole acquisition process.<br />
        /// NOTE: It is the same as ParentTileset.ScanSetForSingleTile.<br />
        /// </summary>
        public AqSetting AQSettings {
            get; set;
        }

        public Pair<int> Index { get; private set; }

        public AcquisitionPosition Position { get; private set; }
        public override string ToString()
        {
            // One XML-like element per tile, holding the grid index, position and scan rotation.
            string output = string.Format("      <t ix=\"{0}\" iy=\"{1}\" x=\"{2}\" y=\"{3}\" z=\"{4}\" scanrot_deg=\"{5}\" />",
                this.Index.X, this.Index.Y, this.Position.X, this.Position.Y, this.Position.Z, this.Position.ScanRotation_Deg);
            return output;
        }

        public BeamShiftXYCorrection LastCorrection { get; internal set; }
        public Tile(AcquisitionPosition position, int indexx = 0, int indexy = 0)
        {
            this.Position = position;
            this.Index = new Pair<int>(indexx, indexy);
            // Every tile starts with a zero correction.
            this.LastCorrection = new BeamShiftXYCorrection(0d, 0d);
        }
    }

    /// <summary>
    /// Defines a collection of tiles forming a large overview or tile acquisition, which are acquired using some specific acquistion settings.<br />
    /// NOTE: The acquisition settings are specified in the scanset of each tile. The scansets may in theory be different across the tiles, but we prohibit it as an unnecessary complexity.<p></p>
    /// NOTE: We assume that all the tiles have the same focus and the same shape.
    /// </summary>
    public class Tileset {
        /// <summary>
        /// Tiles wraps this same list, so tiles added later are visible through it without copying.
        /// </summary>
        private List<Tile> tiles = new List<Tile>();
        public ReadOnlyCollection<Tile> Tiles { get; private set; }

        /// <summary>
        /// This delegates to TilesetParameters, which must be set before Guid is read or written.
        /// </summary>
        public Guid Guid {
            get { return TilesetParameters.Guid; }
            set { TilesetParameters.Guid = value; }
        }
        public OtherSettings OtherSettings {
            get; set;
        }
        public EarlyTerminationSettings EarlyTerminationSettings {
            get; set;
        }

        /// <summary>
        /// position (stage position, scanrot, working distance and center position in defined beamshift coordinates at the acquisition depth).<br />
        /// NOTE: Working distance of the CenterPosition is the first tile working distance.<br />
        /// Beamshift and beamtilt may be used for recentering, focusing and stigmating each tile, but these are operations that change the CenterPosition (assuming that beamshift is already removed).<br />        
        /// </summary>
        public AcquisitionPosition CenterPosition { get; set; }

        public EnergySettings EnergySettings { get; set; }
        public BeamShiftXYCorrection LongTermCorrection { get; set; }
        public TilesetParameters TilesetParameters { get; set; }
        public FocusSettings FocusJobSettings { get; set; }
        public JobType JobType { get; set; }

        /// <summary>
        /// scanset for all the tiles - imposed by overview or tile acquisition parameters.<br />
        /// NOTE: It is the same as Tile.AQSettings for all the tiles.<br />
        /// </summary>
        public AqSetting ScanSetForSingleTile {
            get
            {
                return this.TilesetParameters.ScanSetForSingleTile;
            }
            set
            {
                this.TilesetParameters.ScanSetForSingleTile = value;
            }
        }

        public BeamShiftXYCorrection LastOverviewCorrection { get; internal set; }

        public Tileset()
        {
            this.Tiles = new ReadOnlyCollection<Tile>(this.tiles);
            this.CenterPosition = new AcquisitionPosition();
            this.OtherSettings = new OtherSettings();
            IEarlyTerminationConditionFactory f = new EarlyTermination.EarlyTerminationConditionFactory();
            this.EarlyTerminationSettings = new EarlyTerminationSettings(f);
            this.LongTermCorrection = new BeamShiftXYCorrection(0d, 0d);
            this.LastOverviewCorrection = new BeamShiftXYCorrection(0d, 0d);
            this.TilesetParameters = new TilesetParameters();
            // This must come after TilesetParameters is created, because the setter writes into
            // TilesetParameters.
            this.ScanSetForSingleTile = new AqSetting();
        }

        /// <summary>
        /// Creates tiling overview where <see cref="queuedTiles"/> are positioned symmetrically relative to the current center (<see cref="Tileset.CenterPosition"/>).<br />
        /// </summary>        
        public void CreateTilesBasedOnCenter(List<System.Windows.Point> queuedTiles , AcquisitionOrder order)
        {
            double hfv = this.ScanSetForSingleTile.HFV;
            double vfv = this.ScanSetForSingleTile.VFV;
            int nx = this.TilesetParameters.Nx;
            int ny = this.TilesetParameters.Ny;
            // Adjacent tiles overlap by one overlap fraction of the field. Example: nx=3, hfv=10
            // µm, OverlapX=0.1 gives 30 - 2*0.1*10 = 28 µm.
            double overviewAreaSizeX = (nx * hfv) - ((nx - 1) * this.TilesetParameters.OverlapX * hfv);
            double overviewAreaSizeY = (ny * vfv) - ((ny - 1) * this.TilesetParameters.OverlapY * vfv); // in meters
            // With the center at 0 and the example above, the first column's center is at -14 + 5
            // = -9 µm.
            double centerofFirstTileX = this.CenterPosition.X - (overviewAreaSizeX / 2d) + hfv / 2d;
            // The first row is placed above the center at the largest Y, and later rows move to
            // smaller Y.
            double centerofFirstTileY = this.CenterPosition.Y - ((-overviewAreaSizeY / 2d) + vfv / 2d); // Down by half the vertical area size and plus half of the single field of view                       
            double cs = MathEx.Deg2Rad(this.CenterPosition.ScanRotation_Deg);
            double cos = Math.Cos(cs);
            double sin = Math.Sin(cs);

            // Each returned point holds X = column and Y = row.
            var indices = new TileOrdering.TileOrderCalculator().OrderTiles(nx, ny, order);

            // here we assume that Order of the tiles iteration loops is according to x and then y in global coordinate frame. this is important for
            // the same order of tiles in xml., tiles w.r.t indices should be created according to the given Order that defines the whole acquisition sequence.
            foreach(var index in indices)
            {
                // The parameter list takes the row before the column, hence Y before X.
                this.CreateAndAddTileIfEnqueued(hfv, vfv, queuedTiles, centerofFirstTileX, centerofFirstTileY, cos, sin, (int)index.Y, (int)index.X);
            }
        }

        private void AddTile(Tile t)
        {
            t.ParentTileset = this;
            // Every tile shares the same scan set instance as the tileset.
            t.AQSettings = ScanSetForSingleTile;
            // NOTE: Default scanrot value is scanrot of the center tile     
            t.Position.ScanRotation_Deg = this.CenterPosition.ScanRotation_Deg;
            this.tiles.Add(t);
        }

        /// <summary>
        /// Here cs and sn are the cosine and sine, not the angle.
        /// </summary>
        private void CreateAndAddTileIfEnqueued(double singleTileHFV, double singleTileVFV, List<System.Windows.Point> queuedTiles, double centerofFirstTileX, double centerofFirstTileY, double cs, double sn, int yT, int xT)
        {
            // Tiles that are not queued are skipped, so Tiles may hold fewer than Nx*Ny entries
            // with gaps in Index. A queued point must use X = column and Y = row.
            if (queuedTiles.Contains(new System.Windows.Point(xT, yT)))
            {
                // global tile stage position without scanrot
                double xGlob1 = centerofFirstTileX + (xT * (1d - this.TilesetParameters.OverlapX) * singleTileHFV);
                double yGlob1 = centerofFirstTileY - (yT * (1d - this.TilesetParameters.OverlapY) * singleTileVFV);

                // global tile stage position with scanrot matrix
                double relx = xGlob1 - CenterPosition.X;
                double rely = yGlob1 - CenterPosition.Y;
                // Rotates the offset from the center by the scan rotation, then shifts it back.
                double xGlob2 = cs * relx - sn * rely + CenterPosition.X;
                double yGlob2 = sn * relx + cs * rely + CenterPosition.Y;
                // The clone keeps the center's Z and other settings, and only X and Y are
                // replaced.
                AcquisitionPosition p = AcquisitionPosition.Clone(this.CenterPosition); // same WD and extra offset
                p.X = xGlob2;
                p.Y = yGlob2;

                this.AddTile(new Tile(p, xT, yT));
            }
        }
    }
}
