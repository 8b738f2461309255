// Stand-in for the host SEM plug-in: the time estimator (seconds, from the layers' scan parameters and the SBFI settings).
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces.Enums;

namespace Plugin.SEM.Interfaces
{
    /// <summary>
    /// Grab time = pixels x dwell x frames x line integration; the fixed times (energy switch, stage move, registration,
    /// one autofunction, knife and feed moves) are settable.
    /// </summary>
    public class TimeEstimator : ITimeEstimator
    {
        private readonly ISemProjectHelper projectHelper;

        public TimeEstimator(ISemProjectHelper projectHelper)
        {
            this.projectHelper = projectHelper;
        }

        public double EnergySwitchTime { get; set; } = 10;
        public double StageMoveTime { get; set; } = 2;
        public double RegistrationTime { get; set; } = 0.5;
        public double AutofunctionTime { get; set; } = 15;
        public double DebrisEvaluationTime { get; set; } = 2;
        public double FeedMoveTime { get; set; } = 1;
        /// <summary>Knife speed outside the cut, m/s.</summary>
        public double KnifeTravelVelocity { get; set; } = 2e-3;

        public double EstimateSingleStabilizationTime(Guid tileLayerGuid)
        {
            var parameters = Parameters(tileLayerGuid, out var layer);
            var settings = StabilizationSettings(parameters) ?? new Autofunctions.PositionAlignmentSettings();
            return GrabTime(settings.Resolution.Width, settings.Resolution.Height, settings.DwellTime, settings.NumberOfFrames, 1) + RegistrationTime;
        }

        public double EstimateSingleCutTilesetAcquisitionTime(Guid tileLayerGuid, bool includeAligning)
        {
            var parameters = Parameters(tileLayerGuid, out var layer);
            if (parameters == null) return 0;
            int tiles = TileCount(layer, parameters);
            double total = Frames(parameters).Sum(frames => EnergySwitchTime + tiles * (StageMoveTime + TileGrabTime(layer, parameters, frames)));
            if (includeAligning)
            {
                total += EstimateAligningTime(parameters.AutofunctionsDefinitions.Where(a => a.AlignSelected));
            }
            return total;
        }

        public double EstimateLocalAligningTime(Guid tileLayerGuid)
        {
            var parameters = Parameters(tileLayerGuid, out var layer);
            if (parameters == null) return 0;
            return TileCount(layer, parameters) * EstimateAligningTime(parameters.AutofunctionsDefinitions.Where(a => a.LocalSelected));
        }

        public double EstimateSingleTileAcquisitionTime(Guid tileLayerGuid)
        {
            var parameters = Parameters(tileLayerGuid, out var layer);
            if (parameters == null) return 0;
            return StageMoveTime + TileGrabTime(layer, parameters, parameters.MeaSettings.ReferenceNumberOfFrames);
        }

        /// <summary>
        /// All energies of one cut, the local alignments and, with long-term drift correction (very smart acquisition with
        /// local position alignment), a stabilization per tile and energy (reference energy only when so set).
        /// </summary>
        public double EstimateTotalTilesetAcquisitionTime(Guid tileLayerGuid)
        {
            var parameters = Parameters(tileLayerGuid, out var layer);
            if (parameters == null) return 0;
            var positionAlignment = parameters.AutofunctionsDefinitions.FirstOrDefault(a => a.Name == AutofunctionsHelper.positionAlignmentInfo.DisplayName);
            bool stabilized = parameters.CurrentJobType == JobType.VerySmartAcquisition && positionAlignment != null && positionAlignment.LocalSelected;
            var onlyReference = StabilizationSettings(parameters)?.UseOnlyReferenceEnergyForStabilization ?? false;
            int stabilizedEnergies = !stabilized ? 0 : onlyReference ? 1 : Frames(parameters).Count;
            return EstimateSingleCutTilesetAcquisitionTime(tileLayerGuid, false)
                + TileCount(layer, parameters) * stabilizedEnergies * EstimateSingleStabilizationTime(tileLayerGuid)
                + EstimateLocalAligningTime(tileLayerGuid);
        }

        public double EstimateAligningTime(IEnumerable<IAutofunctionDefinition> autofunctions)
        {
            return (autofunctions?.Count() ?? 0) * AutofunctionTime;
        }

        /// <summary>Feed moves, knife from parking (0) to before the cut, the cut at the cutting velocity, knife back to parking, the delay.</summary>
        public double EstimateCuttingTime()
        {
            var vs = projectHelper?.SemProjectSettings?.VsJobSettings;
            if (vs == null) return 0;
            double cut = vs.CuttingVelocity > 0 ? Math.Abs(vs.KnifeBeforeSlice - vs.KnifeAfterSlice) / vs.CuttingVelocity : 0;
            double travel = (Math.Abs(vs.KnifeBeforeSlice) + Math.Abs(vs.KnifeAfterSlice)) / KnifeTravelVelocity;
            double delay = (projectHelper.SemSettingsService?.Settings?.Slicer?.DelayBeforeKnifeStartsCut_ms ?? 0) / 1000.0;
            return 2 * FeedMoveTime + travel + cut + delay;
        }

        /// <summary>One grab of the surface analysis area and its evaluation (none without an area).</summary>
        public double EstimateDebrisDetection()
        {
            ISurfaceAnalysisAreaParameters parameters = null;
            var area = projectHelper?.GetSurfaceAnalysisArea(out parameters);
            if (area == null || parameters == null || parameters.PixelSize_NM <= 0) return 0;
            double width = area.Width.Meters * 1e9 / parameters.PixelSize_NM;
            double height = area.Width.Meters > 0 ? width * area.Height.Meters / area.Width.Meters : width;
            return StageMoveTime + GrabTime(width, height, parameters.DwellTime, parameters.FrameCount, parameters.LineIntegration) + DebrisEvaluationTime;
        }

        /// <summary>One try: the knife moves over the block and back as often as set, then a new check.</summary>
        public double EstimateDebrisRemoval()
        {
            var vs = projectHelper?.SemProjectSettings?.VsJobSettings;
            var debris = projectHelper?.SemSettingsService?.Settings?.DebrisAnalysis;
            if (vs == null || debris == null) return 0;
            double stroke = Math.Abs(vs.KnifeBeforeSlice - vs.KnifeAfterSlice)
                + (debris.KnifeAfterCutMinusOffsetInMM + debris.KnifeBeforeCutPlusOffsetInMM) * 1e-3;
            return Math.Max(0, debris.NumberOfKnifeMovesToRemoveDebris) * 2 * stroke / KnifeTravelVelocity + 2 * FeedMoveTime + EstimateDebrisDetection();
        }

        private ISemAcquisitionParameters Parameters(Guid tileLayerGuid, out ITileLayer layer)
        {
            layer = projectHelper?.FindTilelayer(tileLayerGuid);
            return layer == null ? null : projectHelper.GetTilesetParameters(layer);
        }

        private static int TileCount(ITileLayer layer, ISemAcquisitionParameters parameters)
        {
            return parameters.CurrentJobType == JobType.Acquisition ? layer.Tiles.Count() : layer.Tiles.Count(t => t.Queued);
        }

        /// <summary>Frames of each used energy (one entry with the reference frames when no energy is given).</summary>
        private static List<int> Frames(ISemAcquisitionParameters parameters)
        {
            var used = parameters.MeaSettings.UsedEnergyLevels;
            return used.Count == 0 ? new List<int> { parameters.MeaSettings.ReferenceNumberOfFrames } : used.Select(e => e.NumberOfFrames).ToList();
        }

        private static IPositionAlignmentSettings StabilizationSettings(ISemAcquisitionParameters parameters)
        {
            return parameters?.AutofunctionsDefinitions
                .Select(a => a.Settings as IPositionAlignmentSettings)
                .FirstOrDefault(s => s != null);
        }

        private static double TileGrabTime(ITileLayer layer, ISemAcquisitionParameters parameters, int frames)
        {
            return GrabTime(layer.TilePixelWidth, layer.TilePixelHeight, parameters.DwellTime?.Value ?? 0, frames, parameters.LineIntegration);
        }

        private static double GrabTime(double width, double height, double dwellTime, int frames, int lineIntegration)
        {
            return width * height * dwellTime * Math.Max(1, frames) * Math.Max(1, lineIntegration);
        }
    }
}
