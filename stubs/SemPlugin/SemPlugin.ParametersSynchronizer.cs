// Stand-in for the host SEM plug-in: the parameters synchronizer (what the jobs send to the host's UI, recorded; SBFI values handed back).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Interfaces;
using Rendario.Common.Metadata;
using Maps.Plugins.Data;

namespace Plugin.SEM.Interfaces
{
    public class SemParametersSynchronizer : Recorder, ISemParametersSynchronizer
    {
        private readonly ISemProjectHelper projectHelper;

        public SemParametersSynchronizer(ISemProjectHelper projectHelper)
        {
            this.projectHelper = projectHelper;
        }

        public SemPluginState State { get; private set; }
        public int CurrentSlice { get; private set; }

        private IVsJobSettings VsJobSettings => projectHelper?.SemProjectSettings?.VsJobSettings;

        public void NotifyStateToUI(SemPluginState state)
        {
            State = state;
            Record("State: {0}", state);
        }

        public void RefreshChannels(Guid tileLayerGuid) => Record("Refresh channels: layer {0}", LayerName(tileLayerGuid));
        public void RefreshHTMLOfflineData() => Record("Refresh HTML offline data");
        public void OnJobStarted() => Record("Job started");
        public void OnJobEnded() => Record("Job ended");
        public void OnSBFIJobStarting() => Record("SBFI job starting");
        public void OnSBFIJobStopped(bool stoppedByUser) => Record("SBFI job stopped (by user: {0})", stoppedByUser);
        public void LockSlicerControls() => Record("Slicer controls locked");
        public void UnlockSlicerControls() => Record("Slicer controls unlocked");

        public void UpdateCurrentSliceInSBFIJob(int currentSlice)
        {
            CurrentSlice = currentSlice;
            Record("Current slice: {0}", currentSlice);
        }

        /// <summary>A cut was made: the project's performed slices go up by one (and its last cutting feed by a slice).</summary>
        public void UpdateCutIndex()
        {
            if (VsJobSettings is VsJobSettings settings)
            {
                settings.SlicePerformed();
            }
            Record("Cut index: {0} slices performed", VsJobSettings?.TotalNumberOfSlicesPerformed);
        }

        public int GetNumberOfPlannedCutsInSBFIJob() => VsJobSettings?.NumberOfSlicesToPerform ?? 0;
        public bool GetCheckSurfaceAfterCut() => VsJobSettings?.CheckDebrisAfterCut ?? false;
        public double GetActualCuttingVelocity() => VsJobSettings?.CuttingVelocity ?? 0;

        public BriefAlignmentTriggerSettings GetBriefAlignmentTriggerSettings()
        {
            var settings = VsJobSettings;
            return new BriefAlignmentTriggerSettings
            {
                DoBriefAlignmentsAfterSeveralSlices = settings?.AlignAfterMSlices ?? false,
                NumberOfCutsToDoBriefAlignments = Math.Max(1, settings?.MSlices ?? 1),
                DoBriefAlignmentsAfterSeveralMinutes = settings?.AlignAfterNMinutes ?? false,
                NumberOfMinutesToDoBriefAlignments = settings?.NMinutes ?? 0
            };
        }

        public void NotifyUserJobStoppedDueToRegistrationIssues(int failedRegistrationsInRow)
        {
            Record("Warning: job stopped, registration failed {0} times in a row", failedRegistrationsInRow);
        }

        /// <summary>Warns once while an earlier warning is still shown.</summary>
        public Task NotifyUserAboutRegistrationIssues(Task taskShowingWarning)
        {
            if (taskShowingWarning != null && !taskShowingWarning.IsCompleted)
            {
                return taskShowingWarning;
            }
            Record("Warning: registration issues");
            return Task.CompletedTask;
        }

        public void NotifyNavcamImageAcquired(string imagePath) => Record("Navcam image: {0}", imagePath);

        public void NotifyMapsCoreTileAcquiringStarted(Guid tilesetGuid, Pair<int> tileIndex)
        {
            Record("Tile acquiring started: layer {0} tile {1}", LayerName(tilesetGuid), tileIndex);
        }

        public void NotifyMapsCoreTileAcquiringFinished(Guid tilesetGuid, Pair<int> tileIndex)
        {
            Record("Tile acquiring finished: layer {0} tile {1}", LayerName(tilesetGuid), tileIndex);
        }

        /// <summary>Keeps the corrections in the layer's VS acquisition parameters, where the next jobs read them.</summary>
        public void StoreDriftCorrection(Guid tileLayerGuid, BeamShiftXYCorrection longTermCorrection, BeamShiftXYCorrection lastCorrection, Pair<int> tileIndex = null)
        {
            var vs = LayerParameters(tileLayerGuid)?.VsAcquisitionParameters;
            if (vs != null)
            {
                lock (vs)
                {
                    if (longTermCorrection != null && vs.LongTermDriftCorrection != null)
                    {
                        vs.LongTermDriftCorrection.X = longTermCorrection.DeltaX;
                        vs.LongTermDriftCorrection.Y = longTermCorrection.DeltaY;
                    }
                    if (lastCorrection != null && tileIndex != null && vs.LastCorrections != null)
                    {
                        vs.LastCorrections[new Pair<int>(tileIndex)] = new Pair<double>(lastCorrection.DeltaX, lastCorrection.DeltaY);
                    }
                    else if (lastCorrection != null && tileIndex == null && vs.LastOverviewCorrection != null)
                    {
                        vs.LastOverviewCorrection.X = lastCorrection.DeltaX;
                        vs.LastOverviewCorrection.Y = lastCorrection.DeltaY;
                    }
                }
            }
            Record("Drift correction: layer {0} {1} long term {2} last {3}", LayerName(tileLayerGuid),
                tileIndex == null ? "overview" : "tile " + tileIndex, longTermCorrection, lastCorrection);
        }

        /// <summary>Writes the aligned settings back into the energy level's optics (used energies when onlySelected).</summary>
        public void UpdateEnergySettings(Guid tileLayerGuid, int energyIndex, AbsoluteOpticalSettings settings,
            Dictionary<AutoFunctionInfo, AutofunctionResult> autofunctionResults, bool onlySelected)
        {
            var mea = LayerParameters(tileLayerGuid)?.MeaSettings;
            var levels = mea == null ? null : onlySelected ? mea.UsedEnergyLevels : mea.EnergyLevels;
            if (levels != null && energyIndex >= 0 && energyIndex < levels.Count && levels[energyIndex].SemMeaEnergyLevelOptics is SemMeaEnergyLevelOptics optics)
            {
                optics.Apply(settings, projectHelper.FindTilelayer(tileLayerGuid)?.ScanRotation.Degrees ?? 0);
            }
            var results = autofunctionResults == null ? "" : string.Join(", ", autofunctionResults.Select(r => r.Key.DisplayName + "=" + r.Value));
            Record("Energy settings: layer {0} energy {1} ({2}) {3} autofunctions [{4}]", LayerName(tileLayerGuid), energyIndex,
                onlySelected ? "used" : "all", settings?.MakeInfo(), results);
        }

        public void SendPreviewImageToMaps(Guid tilesetGuid, Position stagePosition, double hfw, string imagePath)
        {
            Record("Preview image: layer {0} at {1} hfw {2} {3}", LayerName(tilesetGuid), Format(stagePosition), hfw, imagePath);
        }

        /// <summary>The field of view: centred on the stage position, hfw wide, as high as the image's aspect ratio gives, turned by the scan rotation.</summary>
        public FovRectangle SendSnapshotToMaps(string imagePath, BeamType beamType, Position stagePosition, double hfw, double scanRotationDeg, double beamHighVoltage)
        {
            double aspect = ImageAspectRatio(imagePath);
            double x = stagePosition.X?.Meters ?? 0, y = stagePosition.Y?.Meters ?? 0, height = hfw * aspect;
            double angle = scanRotationDeg * Math.PI / 180.0, cos = Math.Cos(angle), sin = Math.Sin(angle);
            var corners = new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(c =>
            {
                double dx = c.Item1 * hfw / 2, dy = c.Item2 * height / 2;
                return string.Format(CultureInfo.InvariantCulture, "({0:G6}; {1:G6})", x + cos * dx - sin * dy, y + sin * dx + cos * dy);
            });
            Record("Snapshot: {0} beam {1} HV {2} V, FOV centre ({3}; {4}) size {5} x {6} m rotation {7} deg, corners {8}",
                imagePath, beamType, beamHighVoltage, x, y, hfw, height, scanRotationDeg, string.Join(" ", corners));
            return new FovRectangle(x, y, hfw, height, scanRotationDeg);
        }

        public void SendImageToMapsAndSetVizualizationPlane(Guid tilesetGuid, string imagePath, Pair<int> tileIndex, int plane, int channelIndex, int cutIndex, double depth,
            int energyIndex, int numberOfEnergies, Rectangle subRectangle, bool setVisualizationPlane, double focusPlane)
        {
            Record("Image: layer {0} tile {1} plane {2} channel {3} cut {4} depth {5} energy {6}/{7} focus {8} visualize {9} {10}",
                LayerName(tilesetGuid), tileIndex, plane, channelIndex, cutIndex, depth, energyIndex + 1, numberOfEnergies, focusPlane,
                setVisualizationPlane, imagePath);
        }

        private ISemAcquisitionParameters LayerParameters(Guid tileLayerGuid)
        {
            var layer = projectHelper?.FindTilelayer(tileLayerGuid);
            return layer == null ? null : projectHelper.GetTilesetParameters(layer);
        }

        private string LayerName(Guid guid)
        {
            return projectHelper?.FindTilelayer(guid)?.DisplayName ?? guid.ToString();
        }

        private static string Format(Position position)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}; {1})", position.X?.Meters, position.Y?.Meters);
        }

        private static double ImageAspectRatio(string imagePath)
        {
            try
            {
                using (var stream = File.OpenRead(imagePath))
                using (var image = Image.FromStream(stream, false, false))
                {
                    return image.Width > 0 ? (double)image.Height / image.Width : 1;
                }
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private void Record(string format, params object[] args)
        {
            base.Record(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
