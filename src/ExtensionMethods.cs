/*
 * Extension methods that copy values from the plugin's interface objects into MEA job and settings
 * objects, either filling an existing target in place or building a new value. Cutting settings
 * come from VS job settings, energy acquisition job parameters come from a tileset plus one energy
 * index, and beam, detector and scan settings come from acquisition parameters. Most members pass
 * straight across. The methods add unit scaling, null defaults, filtering of enabled quads, and
 * the choice of optical settings by energy index and job type.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Applications.SAL;
using Rendario.Common;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Slice thickness is scaled by 1e9 into the nanometre field, so 5e-8 becomes 50. A null
        /// planned slice count becomes 0. Cutting resumes one plane after the last performed one:
        /// 120 slices done gives last plane 120 and start plane 121.
        /// </summary>
        public static void FromVSJobSettings( this CuttingSettings          cuttingParameters,
                                              Interfaces.IVsJobSettings     vsJobSettings)
        {
            cuttingParameters.CuttingThickness_nm        = vsJobSettings.SliceThickness * 1e9;
            cuttingParameters.NumberOfPlannedCuts        = vsJobSettings.NumberOfSlicesToPerform ?? 0;
            cuttingParameters.CuttingVelocity            = vsJobSettings.CuttingVelocity;
            cuttingParameters.IndexOfLastCuttedPlane     = vsJobSettings.TotalNumberOfSlicesPerformed;
            cuttingParameters.StartingCutPlane           = vsJobSettings.TotalNumberOfSlicesPerformed + 1;
            cuttingParameters.KnifeBeforeCutPosition     = vsJobSettings.KnifeBeforeSlice;
            cuttingParameters.KnifeAfterCutPosition      = vsJobSettings.KnifeAfterSlice;
            cuttingParameters.FeedLastCuttingPosition    = vsJobSettings.FeedLastCuttingPosition;
        }

        public static void FromVSJobSettings(
            this SBFISettings             sbfiSettings,
            Interfaces.IVsJobSettings     vsJobSettings)
        {
            // Brief alignments can be triggered independently by slice count and by elapsed
            // minutes; the debris check flag becomes the after-cut surface check.
            sbfiSettings.DoBriefAlignmentsAfterSeveralSlices    =   vsJobSettings.AlignAfterMSlices;
            sbfiSettings.NumberOfCutsToDoBriefAlignments        =   vsJobSettings.MSlices;
            sbfiSettings.DoBriefAlignmentsAfterSeveralMinutes   =   vsJobSettings.AlignAfterNMinutes;
            sbfiSettings.NumberOfMinutesToDoBriefAlignments     =   vsJobSettings.NMinutes;
            sbfiSettings.CheckSurfaceAfterCut                   =   vsJobSettings.CheckDebrisAfterCut;
        }

        /// <summary>
        /// Energy index -1 means no energy level: EnergyLevel and ReferenceEnergyLevel are not
        /// assigned, and both optical settings become one new default object. Any other index must
        /// be valid for EnergyLevels and Corrections, and ReferenceEnergyIndex must be valid for
        /// EnergyLevels.
        /// </summary>
        public static void FromTileset(this EnergyAcquisitionJobParameters pars,
                                       Tileset tileset, int energyIndex,
                                       IList<IAutofunctionDefinition>       autofunctions = null)
        {
            pars.AcquisitionSettings            = tileset.ScanSetForSingleTile;
            pars.CenterPosition                 = tileset.CenterPosition;
            pars.EnergyIndex                    = energyIndex;
            pars.ReferenceEnergyIndex           = tileset.EnergySettings.ReferenceEnergyIndex;
            if (energyIndex > -1)
            {
                pars.EnergyLevel                = tileset.EnergySettings.EnergyLevels[energyIndex];
                pars.ReferenceEnergyLevel       = tileset.EnergySettings.EnergyLevels[pars.ReferenceEnergyIndex];
                // Only acquisition jobs compute absolute optics by applying this energy's
                // correction to the reference optics; other job types use defaults.
                if (tileset.JobType == JobType.Acquisition)
                {
                    pars.OpticalSettings            = OpticalSettingsHelper.CalculateAbsolute(tileset.EnergySettings.Corrections[energyIndex], tileset.EnergySettings.ReferenceEnergyOpticalSettings);
                    pars.ReferenceOpticalSettings   = tileset.EnergySettings.ReferenceEnergyOpticalSettings;
                }
                else
                {
                    pars.OpticalSettings            = new AbsoluteOpticalSettings();
                    // Both properties point at the same instance, so a change through one shows
                    // through the other.
                    pars.ReferenceOpticalSettings   = pars.OpticalSettings;
                }
            }
            else
            {
                pars.OpticalSettings                = new AbsoluteOpticalSettings();
                pars.ReferenceOpticalSettings       = pars.OpticalSettings;
            }

            pars.OtherSettings                      = tileset.OtherSettings;
            pars.EarlyTerminationSettings           = tileset.EarlyTerminationSettings;
            pars.Tiles                              = tileset.Tiles;
            pars.TotalNumberOfEnergies              = tileset.EnergySettings.NumberOfEnergies;

            pars.UseInitialCorrection               = tileset.TilesetParameters.UseInitialCorrection;
            pars.UseLongTermDriftCorrection         = tileset.TilesetParameters.UseLongTermDriftCorrection;
            pars.LongTermCorrection                 = tileset.LongTermCorrection;
            pars.LastOverviewCorrection             = tileset.LastOverviewCorrection;
            pars.Autofunctions                      = autofunctions;
            pars.TilesetName                        = tileset.TilesetParameters.Name;
            pars.AcquireEveryNthCut                 = tileset.TilesetParameters.AcquireEveryNthCut;
            pars.FocusJobSettings                   = tileset.FocusJobSettings;
            pars.JobType                            = tileset.JobType;
        }

        public static void FromAcquisitionParameters(this OtherSettings  settings,
                                                     ISemAcquisitionParameters sourceParams)
        {
            // A custom current takes the raw beam current value of the reference energy level.
            if (sourceParams.VsAcquisitionParameters.UseCustomBeamCurrent)
            {
                settings.BeamCurrent                    = sourceParams.MeaSettings.ReferenceEnergyLevel.BeamCurrent.RawValue;
            }
            else  // Use default beam current specified in energy level parameters
            {
                settings.BeamCurrent                    = null;
            }

            settings.BeamType                           = sourceParams.BeamType;
            settings.OpticalUsecase                     = sourceParams.VsAcquisitionParameters.UseBeamMode
                                                            ? sourceParams.VsAcquisitionParameters.BeamMode
                                                            : null;
            // Disabled quads are dropped and the rest keep their source order. The reference quad
            // is converted separately and is not checked against the enabled list.
            settings.Quads = new ReadOnlyCollection<Quad>(sourceParams.VsAcquisitionParameters.Quads.Where(x => x.Enabled)
                                                                                                    .Select(x => new Quad(x.QuadIndex, x.Detector))
                                                                                                    .ToList());
            settings.ReferenceQuad                       = sourceParams.VsAcquisitionParameters.ReferenceQuad.ToQuad();
        }

        /// <summary>
        /// Only index and detector are carried over; the Enabled flag is not.
        /// </summary>
        public static Quad ToQuad(this IQuadDefinition quadDefinition)
        {
            return new Quad(quadDefinition.QuadIndex, quadDefinition.Detector);

        }

        public static AqSetting ToAQSettings(this ISemAcquisitionParameters aqParams, Length? vfw = null)
        {
            // A missing vertical field width is passed as 0.
            var aqSetting = AqSetting.CreateAndFillMissing(aqParams.Hfw.RawValue, vfw?.RawValue ?? 0,
                                                           aqParams.ScanResolution.Width, aqParams.ScanResolution.Height,
                                                           aqParams.MeaSettings.NumberOfUsedEnergyLevels);
            aqSetting.ReducedArea =aqParams.ReducedAreaParameters.ToRect();
            aqSetting.LineIntegration = (int)aqParams.LineIntegration;
            aqSetting.ScanInterlacing = (int)aqParams.ScanInterlacing;
            aqSetting.DriftCorrected = aqParams.VsAcquisitionParameters.DriftCorrected;

            // Each used level's frame count goes to the same position, e.g. levels with 2 and 4
            // frames give [2, 4]. This relies on NumberOfFrames having at least that many slots.
            for (var index = 0; index < aqParams.MeaSettings.NumberOfUsedEnergyLevels; index++)
            {
                aqSetting.NumberOfFrames[index] = aqParams.MeaSettings.UsedEnergyLevels.ElementAt(index).NumberOfFrames;
            }

            // With no used levels the loop does nothing, so the array is replaced by a single
            // entry holding the reference frame count.
            if (aqParams.MeaSettings.NumberOfUsedEnergyLevels == 0)
            {
                aqSetting.NumberOfFrames = new[] { aqParams.MeaSettings.ReferenceNumberOfFrames };
            }

            // A missing dwell time becomes 0.
            aqSetting.DwellTime = aqParams.DwellTime?.RawValue ?? 0;
            return aqSetting;
        }

        /// <summary>
        /// A null resolution yields null rather than a zero pair, so callers must check for it;
        /// otherwise the pair is (Width, Height).
        /// </summary>
        public static Pair<int> ToPair(this ScanResolution? resolution)
        {
            if (resolution.HasValue)
            {
                return Pair.Create(resolution.Value.Width, resolution.Value.Height);
            }

            return null;
        }
    }
}
