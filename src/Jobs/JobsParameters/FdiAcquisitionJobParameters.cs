using System;
using System.Collections.Generic;

using Rendario.Applications.SAL;

using Plugin.SEM.Interfaces.DataStructures;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters
{
    /// <summary>
    /// Set through SetParameters before Execute. TileInfo and CoreImages are read without null
    /// checks, and CoreImages starts empty, so no core image is sent unless one is added.
    /// </summary>
    public class FdiAcquisitionJobParameters : JobParameters
    {
        /// <summary>
        /// Related tile layer information
        /// </summary>
        public Guid TileLayerGuid { get; set; }

        /// <summary>
        /// Tile position.
        /// </summary>
        public TileInfo TileInfo { get; set; }

        /// <summary>
        /// Tile Z position.
        /// </summary>
        public int TileZ { get; set; }

        /// <summary>
        /// Analytic data set being acquired
        /// </summary>
        public IAnalyticsDataset AnalyticsDataset { get; set; }

        /// <summary>
        /// Core images
        /// </summary>
        public List<ImageInfo> CoreImages { get; set; } = new List<ImageInfo>();

    }
}
