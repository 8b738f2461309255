/*
 * Fills Tileset objects from two kinds of map layer, and turns tiles and tilesets into info
 * records for one cut and energy. A tile layer with acquisition parameters yields a multi-tile,
 * multi-energy tileset whose tiles come from the layer's grid. An annotation layer yields a
 * one-tile, one-energy tileset for debris analysis. Both paths set center, energy and scan
 * settings before creating tiles. The tile layer path applies stored beam-shift corrections last,
 * because those are looked up for each created tile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Rendario.Applications.SAL;
using Rendario.Common;
using Rendario.Common.Metadata;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public static class TilesetExtensionMethods
    {
        public static void FromTileLayer(this Tileset ts, ITileLayer            tileLayer,
                                         ISemAcquisitionParameters sourceParams,
                                         bool onlySelectedEnergyLevels = true)
        {
            ts.TilesetParameters.FromTileLayer(tileLayer, sourceParams);
            ts.CenterPosition                   = FromTileLayer(tileLayer);
            ts.EnergySettings                   = new EnergySettings();
            var scanRotationDegrees             = tileLayer.ScanRotation.ToBaseType().Degrees;
            ts.EnergySettings.FromMeaEnergyLevel(sourceParams.MeaSettings, scanRotationDegrees,onlySelectedEnergyLevels);
            ts.FocusJobSettings                 = new FocusSettings();
            ts.FocusJobSettings.FromFocusSettings(sourceParams.FocusSettings);
            ts.JobType                          = sourceParams.CurrentJobType;
            var editedTiles                     = new List<Point>();
            // Acquisition jobs take every tile of the layer and other job types take only queued
            // tiles; each becomes a Point with X as column and Y as row.
            editedTiles.AddRange(sourceParams.CurrentJobType == JobType.Acquisition
                ? tileLayer.Tiles.Select(y => new Point(y.Column, y.Row)).ToList()
                : tileLayer.Tiles.Where(x => x.Queued).Select(y => new Point(y.Column, y.Row)).ToList());


            ts.CreateTilesBasedOnCenter(editedTiles, tileLayer.TileAcquisitionOrder);
            ts.OtherSettings.FromAcquisitionParameters(sourceParams);
            ts.EarlyTerminationSettings.BuildConditionsFromAcquisitionParameters(sourceParams.EarlyTerminationParameters);
            // This must follow tile creation, since per-tile corrections are matched against the
            // tiles just created.
            ts.UpdateCorrections(sourceParams.VsAcquisitionParameters);
        }

        /// <summary>
        /// The center takes the layer origin plus the layer's scan rotation in degrees.
        /// </summary>
        private static AcquisitionPosition FromTileLayer(ITileLayer tileLayer)
        {
            var pos                             = FromBasePosition(tileLayer.Origin.ToBaseType());
            pos.ScanRotation_Deg                = tileLayer.ScanRotation.ToBaseType().Degrees;
            return pos;
        }

        /// <summary>
        /// X and Y are converted to metres, absent Z, R, AT or BT stay null, and the last argument
        /// is fixed at 0.
        /// </summary>
        private static AcquisitionPosition FromBasePosition(Position position)
        {
            return new AcquisitionPosition(position.X.Value.Meters, position.Y.Value.Meters,
                                           position.Z?.Meters, position.R?.Degrees, position.AT?.Degrees, position.BT?.Degrees, 0d);
        }

        /// <summary>
        /// Long-term and last overview corrections are always replaced. A tile's last correction is
        /// set only when its index is a key in LastCorrections, so other tiles keep what they
        /// already had.
        /// </summary>
        private static void UpdateCorrections(this Tileset tileSet, IVsAcquisitionParameters vsAcquisitionParameters)
        {
            tileSet.LongTermCorrection = new BeamShiftXYCorrection(vsAcquisitionParameters.LongTermDriftCorrection);
            tileSet.LastOverviewCorrection = new BeamShiftXYCorrection(vsAcquisitionParameters.LastOverviewCorrection);
            foreach (var tile in tileSet.Tiles)
            {
                if (vsAcquisitionParameters.LastCorrections.ContainsKey(tile.Index))
                {
                    tile.LastCorrection = new BeamShiftXYCorrection(vsAcquisitionParameters.LastCorrections[tile.Index]);
                }
            }
        }

        /// <summary>
        /// A null energy level gives a null depth, and the tile must have a parent tileset to
        /// supply the Guid.
        /// </summary>
        public static TileInfo ToTileInfo(this Tile tile, EnergyLevel energyLevel, int energyIndex, int cutIndex)
        {
            return new TileInfo()
            {
                CutIndex = cutIndex,
                TileIndex = tile.Index,
                TilesetGuid = tile.ParentTileset.Guid,
                EnergyInfo = new EnergyInfo()
                {
                    Depth = energyLevel?.Depth,
                    EnergyIndex = energyIndex
                }
            };
        }

        /// <summary>
        /// Same record as a tile's but for the whole plane, so it has no tile index.
        /// </summary>
        public static PlaneInfo ToPlaneInfo(this Tileset tileSet, EnergyLevel energyLevel, int energyIndex, int cutIndex)
        {
            return new PlaneInfo()
            {
                CutIndex = cutIndex,
                TilesetGuid = tileSet.Guid,
                EnergyInfo = new EnergyInfo()
                {
                    Depth = energyLevel?.Depth,
                    EnergyIndex = energyIndex
                }
            };
        }

        /// <summary>
        /// Builds a single-tile, single-energy tileset centered on the layer's transformed origin
        /// and rotated by the layer rotation. It is flagged for debris analysis and not for
        /// acquisition or SSIM analysis.
        /// </summary>
        public static void FromAnnotationLayer(this Tileset ts, IAnnotationLayer layer, ISurfaceAnalysisAreaParameters surfaceAnalysisAreaPars,
                                               IDebrisAnalysisSettings debrisSettings, BeamType beamType, BeamMode? beamMode, IQuadDefinition quad)
        {
            ts.Guid                                 = layer.Guid;
            ts.TilesetParameters.Name               = layer.DisplayName;
            ts.TilesetParameters.OverlapX           = 0.1;  // Unused, but has to be set to some useful values because they are use for the new tile size
            ts.TilesetParameters.OverlapY           = 0.1;
            ts.TilesetParameters.Nx                 = 1;
            ts.TilesetParameters.Ny                 = 1;

            ts.TilesetParameters.UseForDebrisAnalysis = true;
            ts.TilesetParameters.UseForSSIMAnalysis = false;
            ts.TilesetParameters.DoAcquisitionFlag  = false;
            var position                            = layer.GetTransformedOrigin();
            ts.CenterPosition                       = new AcquisitionPosition(position.X.Value.Meters, position.Y.Value.Meters, layer.Rotation.Degrees);

            var pixelSize_Nm = surfaceAnalysisAreaPars.PixelSize_NM;
            // The requested pixel size is clamped to the debris limits. The maximum is checked
            // last, so it wins if the limits cross, e.g. min 5 and max 3 give 3.
            if (pixelSize_Nm < debrisSettings.MinPixelSize_NMPX)
                pixelSize_Nm = debrisSettings.MinPixelSize_NMPX;

            if (pixelSize_Nm > debrisSettings.MaxPixelSize_NMPX)
                pixelSize_Nm = debrisSettings.MaxPixelSize_NMPX;

            // The horizontal pixel count is width in nanometres over pixel size, truncated: a 1e-4
            // m wide layer at 5 nm gives 20000.
            var resolutionX                         = (int)(layer.Width.Meters * 1e9 / pixelSize_Nm);

            // Vertical resolution is passed as 0 and one energy level is requested, matching the
            // single-level energy settings built below.
            var aqSettings                          = AqSetting.CreateAndFillMissing(layer.Width.Meters, layer.Height.Meters, resolutionX, 0, 1);

            // Edit the few necessary ones
            aqSettings.ReducedArea                  = null;
            aqSettings.LineIntegration              = surfaceAnalysisAreaPars.LineIntegration;
            aqSettings.ScanInterlacing              = surfaceAnalysisAreaPars.ScanInterlacing;
            aqSettings.DriftCorrected               = surfaceAnalysisAreaPars.DriftCorrected;
            // Slot 0 holds the frame count of the only energy level.
            aqSettings.NumberOfFrames[0]            = surfaceAnalysisAreaPars.FrameCount;
            aqSettings.DwellTime                    = surfaceAnalysisAreaPars.DwellTime;
            aqSettings.BitDepth                     = surfaceAnalysisAreaPars.BitDepth;
            ts.ScanSetForSingleTile                 = aqSettings;
            ts.ScanSetForSingleTile.FillMissingParametersSmartly();



            var energySettings                      = new EnergySettings();
            // Only one energy level is available - we will not use correction settings
            energySettings.EnergyLevels             = new EnergyLevel[1];
            energySettings.ReferenceEnergyIndex     = 0;
            // The reference optics take the layer rotation in degrees, and the single level
            // created below is the reference at index 0.
            energySettings.ReferenceEnergyOpticalSettings = surfaceAnalysisAreaPars.EnergySettings.CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters(layer.Rotation.Degrees, true);


            var energyLevel                         = new EnergyLevel(surfaceAnalysisAreaPars.HighVoltage, null);

            energySettings.EnergyLevels[0]          = energyLevel;

            energySettings.Corrections              = new RelativeOpticalSettings[1];


            // A new int array holds 0, so the ordering maps the only level to itself.
            energySettings.EnergyOrderingPermutation= new int[1];
            ts.EnergySettings                       = energySettings;

            var editedTiles                         = new List<Point>() { new Point(0, 0) }; // We add just one tile for now ;

            ts.CreateTilesBasedOnCenter(editedTiles, AcquisitionOrder.Raster);

            var otherSettings                       = new OtherSettings()
                                                          {
                                                              BeamCurrent = surfaceAnalysisAreaPars.BeamCurrent,
                                                              BeamType = beamType,
                                                              OpticalUsecase = beamMode
                                                          };
            // Without a quad definition, Quads and ReferenceQuad keep the defaults of the new
            // OtherSettings.
            if (quad != null)
            {
                var q = new Quad(quad.QuadIndex, quad.Detector);
                otherSettings.Quads = new ReadOnlyCollection<Quad>(new List<Quad> { q });
                otherSettings.ReferenceQuad = q;
            }

            ts.OtherSettings = otherSettings;
            // A missing long-term correction becomes a zero beam shift. Unlike the tile layer
            // path, LastOverviewCorrection and per-tile corrections are not set here.
            ts.LongTermCorrection = surfaceAnalysisAreaPars.LongTermDriftCorrection != null
                                        ? new BeamShiftXYCorrection(surfaceAnalysisAreaPars.LongTermDriftCorrection)
                                        : new BeamShiftXYCorrection(0,0);
        }
    }
}
