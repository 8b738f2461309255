// Stand-in for the host SEM plug-in: the tile layer manager (can a tile layer be acquired, its data size and time).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Base.Types;

namespace Plugin.SEM.Interfaces
{
    public class SemTileLayerManager : ISemTileLayerManager
    {
        private readonly ISemProjectHelper projectHelper;
        private readonly ITimeEstimator timeEstimator;
        private readonly Func<bool> isMicroscopeConnected;
        private readonly Dictionary<Guid, double> estimatedTimes = new Dictionary<Guid, double>();

        /// <summary>Without a time estimator one is made from the project helper; without a connection check the microscope counts as connected.</summary>
        public SemTileLayerManager(ISemProjectHelper projectHelper, ITimeEstimator timeEstimator = null, Func<bool> isMicroscopeConnected = null)
        {
            this.projectHelper = projectHelper;
            this.timeEstimator = timeEstimator ?? new TimeEstimator(projectHelper);
            this.isMicroscopeConnected = isMicroscopeConnected;
        }

        public event EventHandler AcquisitionConditionChanged;

        public bool CanBeAcquired(ITileLayer tileLayer, out string errorMessage)
        {
            errorMessage = null;
            if (tileLayer == null)
            {
                errorMessage = "The tile set does not exist.";
            }
            else if (!tileLayer.Tiles.Any(t => t.Queued))
            {
                errorMessage = "The tile set has no tile queued for acquisition.";
            }
            else if (projectHelper.GetTilesetParameters(tileLayer) is ISemAcquisitionParameters parameters
                && parameters.CurrentJobType == JobType.MultiEnergy && parameters.MeaSettings.NumberOfUsedEnergyLevels == 0)
            {
                errorMessage = "No energy level is selected for the multi-energy acquisition.";
            }
            else if (isMicroscopeConnected != null && !isMicroscopeConnected())
            {
                errorMessage = "The microscope is not connected.";
            }
            return errorMessage == null;
        }

        /// <summary>Images (tiles x used energies x enabled quads) x pixels x bytes per pixel; thumbnails (multi-energy) on top for the maximum.</summary>
        public Task<DataSize> EstimateDataSizeAsync(ITileLayer tileLayer, CancellationToken cancellationToken)
        {
            if (tileLayer == null) return Task.FromResult(new DataSize(0, 0, 0));
            var parameters = projectHelper.GetTilesetParameters(tileLayer);
            long tiles = parameters.CurrentJobType == JobType.Acquisition ? tileLayer.Tiles.Count() : tileLayer.Tiles.Count(t => t.Queued);
            long images = tiles * Math.Max(1, parameters.MeaSettings.NumberOfUsedEnergyLevels) * Math.Max(1, parameters.Quads.Count(q => q.Enabled));
            const int bytesPerPixel = 1;
            long imageBytes = (long)tileLayer.TilePixelWidth * tileLayer.TilePixelHeight * bytesPerPixel;
            long expected = images * imageBytes;
            long thumbnails = 0;
            var processing = projectHelper.SemSettingsService?.Settings?.Processing;
            if (processing != null && processing.CreateThumbnails && parameters.CurrentJobType == JobType.MultiEnergy && tileLayer.TilePixelWidth > 0)
            {
                int width = Math.Min(processing.ThumbnailsWidth, tileLayer.TilePixelWidth);
                thumbnails = images * width * (long)Math.Ceiling((double)width * tileLayer.TilePixelHeight / tileLayer.TilePixelWidth) * bytesPerPixel;
            }
            return Task.FromResult(new DataSize(expected, expected, expected + thumbnails));
        }

        public Task EstimateTimeNeededAsync(ITileLayer tileLayer)
        {
            if (tileLayer != null)
            {
                double seconds = timeEstimator.EstimateTotalTilesetAcquisitionTime(tileLayer.Guid);
                lock (estimatedTimes)
                {
                    estimatedTimes[tileLayer.Guid] = seconds;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>The last estimated time of the layer, seconds (null before an estimate).</summary>
        public double? GetEstimatedTime(Guid tileLayerGuid)
        {
            lock (estimatedTimes)
            {
                return estimatedTimes.TryGetValue(tileLayerGuid, out var seconds) ? seconds : (double?)null;
            }
        }

        /// <summary>Something the acquisition depends on changed (e.g. the microscope connection): the jobs check again.</summary>
        public void NotifyAcquisitionConditionChanged()
        {
            AcquisitionConditionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
