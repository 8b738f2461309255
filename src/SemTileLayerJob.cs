/*
 * Base for jobs that work on one tile layer. Execute records the layer's permissions and removes
 * the running-job permission, and Cleanup restores permissions when the job ends. Job.Process
 * calls AfterExecution on every path, and on failure calls AfterAbortException or
 * AfterOtherException first, so Cleanup can run twice in one run.
 */
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Common.Metadata;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public abstract class SemTileLayerJob : Job
    {
        protected SemTileLayerJobParameters Parameters { get; set; }
        private LayerPermission beforeExecutePermisions;

        protected override void Execute()
        {
            // Saved before the permissions change so Cleanup can restore them.
            beforeExecutePermisions = SemJobHelper.GetCurrentLayerPermissions(Parameters.TileLayerGuid);
            SemJobHelper.UnSetLayerPermissions(Parameters.TileLayerGuid, Parameters.RunningJobPermission);
        }

        protected void TurnBeamOn(BeamType beamType)
        {
            // Only switches the beam when it is off, so the activity text and log step appear only
            // when something changes.
            if (!MicroscopeManager.IsBeamOn(beamType))
            {
                SetActivityDescription("Turning beam on...");
                MicroscopeManager.TurnBeam(beamType, true);
            }
        }

        protected override void AfterExecution()
        {
            base.AfterExecution();
            Cleanup();
        }

        protected override void AfterAbortException()
        {
            base.AfterAbortException();
            Cleanup();
        }

        protected override void AfterOtherException(System.Exception exc)
        {
            base.AfterOtherException(exc);
            Cleanup();
        }

        protected virtual void Cleanup()
        {
            ITileLayer tileLayer = SemProjectHelper.FindTilelayer(Parameters.TileLayerGuid);

            // A layer that now holds acquired tiles gets the after-job permission applied together
            // with the saved ones. Otherwise the saved permissions are restored as they were.
            if (tileLayer.HasAcquiredTiles)
            {
                SemJobHelper.SetLayerPermissions(Parameters.TileLayerGuid, Parameters.AfterJobPermission, beforeExecutePermisions);
            }
            else
            {
                tileLayer.Permissions = beforeExecutePermisions;
            }
        }
    }
}
