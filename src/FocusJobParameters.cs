/*
 * Holds the settings for a focus job: the layer Guid, an optional pair of layer permissions, the
 * focus settings and the beam type.
 */
using System;

using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Common.Metadata;

using Maps.Plugins.DataTypes;


namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class FocusJobParameters : SemTileLayerJobParameters
    {
        /// <summary>
        /// This constructor leaves the permissions to the base class defaults.
        /// </summary>
        public FocusJobParameters(Guid tileLayerGuid) : base(tileLayerGuid) { }

        public FocusJobParameters(Guid tileLayerGuid, LayerPermission runningJobDiscardedPermission, LayerPermission afterJobPermissions) : base(tileLayerGuid, runningJobDiscardedPermission, afterJobPermissions) { }

        public FocusSettings FocusSettings { get; set; }

        public BeamType BeamType { get; set; }
    }
}
