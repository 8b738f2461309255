/*
 * Gives jobs access to the project: services, tile-layer permissions, data folders and
 * debris-analysis tilesets. Every lookup passes a tile layer Guid or an out parameter straight
 * through to the project helper.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Maps.Plugins.Interfaces;


namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class JobHelper
    {
        #region services
        private readonly ISemProjectHelper semProjectHelper;

        /// <summary>
        /// These properties read through the project helper on each access, so they follow whatever
        /// services it holds at that time.
        /// </summary>
        public ISemSettingsService SemSettingsService => semProjectHelper.SemSettingsService;

        public IDialogService MessageService => semProjectHelper.Maps.DialogService;

        public IFocalReferencePlaneService FocalReferencePlaneService => semProjectHelper.FocalReferencePlaneService;
        #endregion

        public JobHelper(ISemProjectHelper semProjectHelper)
        {
            this.semProjectHelper = semProjectHelper;
        }

        internal IAnnotationLayer GetSurfaceAnalysisArea(out ISurfaceAnalysisAreaParameters parameters)
        {
            return this.semProjectHelper.GetSurfaceAnalysisArea(out parameters);
        }

        internal void UnSetLayerPermissions(Guid tileLayerGuid, LayerPermission runningJobPermission)
        {
            var tileLayer = this.semProjectHelper.FindTilelayer(tileLayerGuid);
            // Clears only the given flag bits and leaves the other permissions as they are.
            tileLayer.Permissions = tileLayer.Permissions.UnsetFlag(runningJobPermission);
        }

        internal LayerPermission GetCurrentLayerPermissions(Guid tileLayerGuid)
        {
            var tileLayer = this.semProjectHelper.FindTilelayer(tileLayerGuid);
            return tileLayer.Permissions;
        }

        internal void SetLayerPermissions(Guid tileLayerGuid, LayerPermission afterJobPermission, LayerPermission beforeExecutePermisions)
        {
            var tileLayer = this.semProjectHelper.FindTilelayer(tileLayerGuid);
            // The flag is set first and the result is then ANDed with beforeExecutePermisions. So
            // only bits in that mask survive: a flag missing from it stays cleared even if
            // afterJobPermission names it.
            tileLayer.Permissions = tileLayer.Permissions.SetFlag(afterJobPermission) 
                & beforeExecutePermisions;
        }

        internal void FindTilesetAndParametersWithHighestReferenceEnergy(out ISemAcquisitionParameters tilesetParams)
        {
            this.semProjectHelper.FindTilesetAndParametersWithHighestReferenceEnergy(out tilesetParams);
        }

        /// <summary>
        /// The answer comes from the tileset parameters of the layer with this Guid.
        /// </summary>
        internal bool IsTilelayerSelectedFroAcquisition(Guid guid)
        {
            var tileLayer = this.semProjectHelper.FindTilelayer(guid);
            var tilesetParams = this.semProjectHelper.GetTilesetParameters(tileLayer);
            
            return tilesetParams.IsSelectedForAcquisition;
        }

        /// <summary>
        /// Returns at most one tileset, built from the surface analysis area.
        /// </summary>
        internal List<Tileset> CreateTilesetsForDebris()
        {
            List<Tileset> tilesets = new List<Tileset>();

            var area = GetSurfaceAnalysisArea(out var parameters);
            // With no area or area parameters, an empty list is returned and no tileset is built.
            if (area == null || parameters == null)
            {
                return tilesets;
            }

            // Beam type, beam mode and reference quad are taken from the tileset whose reference
            // energy is highest.
            FindTilesetAndParametersWithHighestReferenceEnergy(out var tilesetParam);

            var tset = new Tileset();
            tset.FromAnnotationLayer(area, parameters, 
                this.SemSettingsService.Settings.DebrisAnalysis, 
                tilesetParam.BeamType, tilesetParam.VsAcquisitionParameters.BeamMode, tilesetParam.VsAcquisitionParameters.ReferenceQuad);

            tilesets.Add(tset);

            return tilesets;
        }

        /// <summary>
        /// The folder comes from the Maps configuration provider for the tile layer with this Guid.
        /// </summary>
        internal string GetTileLayerDataFolder(Guid tileLayerGuid)
        {
            var tileLayer = this.semProjectHelper.FindTilelayer(tileLayerGuid);
            return this.semProjectHelper.Maps.ConfigurationProvider.GetTileLayerDataFolder(tileLayer);
        }
    }

}
