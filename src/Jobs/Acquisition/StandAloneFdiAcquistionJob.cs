/*
 * Acquires every tile of one tile layer in order. For each tile it sends a start notification,
 * moves the view to the tile position, runs a focus subjob and then an FDI acquisition subjob, and
 * sends a finish notification; both notifications are keyed by the tile index. SetParameters must
 * be called first, because Execute, OnAbort and the helpers all read the stored parameters.
 * Execute stops early if the layer has no analytic dataset. Otherwise it clears the layer's
 * channels and sets the field width once, before the loop.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.Acquisition
{
    #region Using Directive

    using System;

    using global::Plugin.SEM.Datastructures;
    using global::Plugin.SEM.Infrastructure;
    using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters;
    using global::Plugin.SEM.Interfaces;
    using global::Rendario.Common.Metadata;
    using global::Rendario.Common.Quantities;
    using Maps.Utilities.Helpers;

    #endregion

    public class StandAloneFdiAcquistionJob : Job
    {
        #region Fields

        /// <summary>
        /// Assigned only by SetParameters and read by every other method, so it must be set before
        /// Execute or OnAbort runs.
        /// </summary>
        private SemTilelayerAcquisitionJobParameters parameters;

        protected FocusJob FocusJob;

        // Acquisition
        protected FdiAcquisitionJob fdiAcquisitionJob;

        #endregion

        #region Constructors

        public StandAloneFdiAcquistionJob()
        {
            this.Name = nameof(StandAloneFdiAcquistionJob);
        }

        #endregion

        #region Functions

        /// <summary>
        /// New subjob instances are created on each run. The focus job is configured once from the
        /// tileset's focus settings and beam type, while the acquisition job gets its parameters
        /// per tile inside Execute.
        /// </summary>
        protected void BindSubjobs()
        {
            // Focus Job
            this.FocusJob = JobsFactory.Create<FocusJob>();
            this.FocusJob.SetParameters(new FocusJobParameters(this.parameters.TileLayerGuid)
            {
                FocusSettings = this.parameters.Tileset.FocusJobSettings,
                BeamType = this.parameters.Tileset.OtherSettings.BeamType,
            });

            // Binding Acquisition Job
            this.fdiAcquisitionJob = JobsFactory.Create<FdiAcquisitionJob>();
        }

        public void SetParameters(SemTilelayerAcquisitionJobParameters parameters)
        {
            this.parameters = parameters;
        }

        protected override void Execute()
        {
            this.BindSubjobs();

            var analyticsDataset = SemJobHelper.GetAnalyticDataset(this.parameters.TileLayerGuid);
            // Without an analytic dataset the run ends before the channels are cleared or the view
            // is moved.
            if (analyticsDataset == null)
            {
                return;
            }

            this.InitializeTileSetForFullAnalyticsAcquisition();

            // Set once from TileHFV, so every tile in the loop uses the same field width.
            MicroscopeManager.SetHfw(this.parameters.Tileset.OtherSettings.BeamType, new Length(this.parameters.Tileset.TilesetParameters.TileHFV));

            var tiles = this.parameters.Tileset.Tiles;

            foreach (var tile in tiles)
            {
                var x = tile.Index.X;
                var y = tile.Index.Y;

                this.NotifyMapsCoreTileAcquiringStarted(x, y);

                // Acquisition
                this.fdiAcquisitionJob.SetParameters(new FdiAcquisitionJobParameters
                {
                    TileLayerGuid = this.parameters.TileLayerGuid,
                    TileX = tile.Index.X,
                    TileY = tile.Index.Y,
                    TileZ = 0
                });

                // Checked after the tile's acquisition parameters are set but before the view
                // moves to that tile.
                AbortionPoint();

                AcquisitionManager.MoveViewToXY_WithOrWithoutCorrection(tile.Position, null, false, BeamType.Electron);

                // Focus
                ExecuteSubjob(this.FocusJob);
                // Focus runs before acquisition at each tile position. The acquisition job uses
                // the tile index set just above, with Z fixed at 0.
                ExecuteSubjob(this.fdiAcquisitionJob);

                // Sent only after both subjobs have returned for this tile.
                this.NotifyMapsCoreTileAcquiringFinished(x, y);
            }
        }

        protected override void OnAbort()
        {
            // The dataset is looked up again here instead of being cached. The null-conditional on
            // FocusJob covers an abort that happens before BindSubjobs has created it.
            var analyticsDataset = SemJobHelper.GetAnalyticDataset(this.parameters.TileLayerGuid);
            if (analyticsDataset != null)
            {
                analyticsDataset.Stop();
            }

            this.FocusJob?.Stop(StopType.ByUser);
        }

        /// <summary>
        /// Empties the layer's channels before any tile is acquired.
        /// </summary>
        private void InitializeTileSetForFullAnalyticsAcquisition()
        {
            var tileLayer = SemJobHelper.GetTileLayer(this.parameters.TileLayerGuid);
            tileLayer.ClearChannels();
        }

        /// <summary>
        /// The index is sent as a Pair, so the tile at X 3, Y 1 is reported as (3, 1).
        /// </summary>
        private void NotifyMapsCoreTileAcquiringStarted(int x, int y)
        {
            SemParametersSynchronizer.NotifyMapsCoreTileAcquiringStarted(
                this.parameters.TileLayerGuid,
                new Pair<int>(x, y));
        }

        private void NotifyMapsCoreTileAcquiringFinished(int x, int y)
        {
            SemParametersSynchronizer.NotifyMapsCoreTileAcquiringFinished(
                this.parameters.TileLayerGuid,
                new Pair<int>(x, y));
        }

        #endregion
    }
}
