/*
 * Converts multi-energy SEM settings into an EnergySettings object. FromMeaEnergyLevel chooses
 * either the used energy levels or the full list and sets the reference index. It then fills the
 * level array through CreateEnergyLevels and the optics through ExtractCorrectionsFromMeaSettings.
 * That method reads the reference index already stored on EnergySettings, so the index must be set
 * first. Each level's optics are built by
 * CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters and stored as a correction relative
 * to the reference level.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public static class EnergyExtensionMethods
    {
        public static void FromMeaEnergyLevel(this EnergySettings energySettings, ISemMeaSettingsCheckable meaSettings, double scanRotation_deg, bool onlySelected)
        {
            energySettings.IsCustom = meaSettings.IsCustom;
            energySettings.ReferencedTileLayerGuid = meaSettings.ReferencedTileLayerGuid;

            // With no levels, the arrays are left empty and the reference index is -1. The
            // permutation still holds one element, -1.
            if (meaSettings.NumberOfEnergyLevels == 0)
            {
                energySettings.ReferenceEnergyIndex = -1;
                energySettings.EnergyLevels = new EnergyLevel[0];
                energySettings.Corrections = new RelativeOpticalSettings[0];
                energySettings.EnergyOrderingPermutation = new int[] { -1 };
            }
            else
            {
                if (onlySelected)
                {
                    // The reference index is assigned before the corrections are extracted,
                    // because the extraction reads it from energySettings.
                    energySettings.ReferenceEnergyIndex = meaSettings.UsedEnergiesReferenceEnergyIndex;
                    energySettings.EnergyLevels = EnergyExtensionMethods.CreateEnergyLevels(meaSettings.UsedEnergyLevels);
                    EnergyExtensionMethods.ExtractCorrectionsFromMeaSettings(energySettings, scanRotation_deg, meaSettings.UsedEnergyLevels, meaSettings.ApplyAlignments);
                    energySettings.EnergyOrderingPermutation = EnergyHelper.CreateCorrectEnergyPermutation(meaSettings.NumberOfUsedEnergyLevels, meaSettings.UsedEnergiesReferenceEnergyIndex);
                }
                else
                {
                    energySettings.OnlySelected = false;
                    energySettings.ReferenceEnergyIndex = meaSettings.ReferenceEnergyIndex;
                    energySettings.EnergyLevels = EnergyExtensionMethods.CreateEnergyLevels(meaSettings.EnergyLevels);
                    EnergyExtensionMethods.ExtractCorrectionsFromMeaSettings(energySettings, scanRotation_deg, meaSettings.EnergyLevels, meaSettings.ApplyAlignments);
                    energySettings.EnergyOrderingPermutation = EnergyHelper.CreateCorrectEnergyPermutation(meaSettings.NumberOfEnergyLevels, meaSettings.ReferenceEnergyIndex);
                }
            }
        }

        public static EnergyLevel[] CreateEnergyLevels(IEnumerable<ISemMeaEnergyLevel> energyLevels)
        {
            // Missing high voltage or depth values pass through as null instead of failing.
            return (from x in energyLevels
                    select new EnergyLevel(x.BeamHighVoltage?.RawValue, x.Depth?.RawValue)).ToArray();
        }

        public static void ExtractCorrectionsFromMeaSettings(this EnergySettings energySettings, double scanRotation_deg, IEnumerable<ISemMeaEnergyLevel> energyLevels, bool useAlignments)
        {
            // ElementAt throws if ReferenceEnergyIndex is outside the level list. Current and
            // history settings come from two separate calls, so each call yields its own
            // AbsoluteOpticalSettings object.
            var refLevel = energyLevels.ElementAt(energySettings.ReferenceEnergyIndex);
            energySettings.ReferenceEnergyOpticalSettings = CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters(refLevel.SemMeaEnergyLevelOptics, scanRotation_deg, useAlignments);
            energySettings.ReferenceEnergyOpticalSettingsHistory = CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters(refLevel.SemMeaEnergyLevelOptics, scanRotation_deg, useAlignments);

            var corrections = new List<RelativeOpticalSettings>();
            // The reference level is included, relative to itself, so Corrections has one entry
            // per level in the same order as EnergyLevels.
            foreach (var el in energyLevels)
            {
                var el2 = CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters(el.SemMeaEnergyLevelOptics, scanRotation_deg, useAlignments);
                corrections.Add(OpticalSettingsHelper.CalculateRelative(energySettings.ReferenceEnergyOpticalSettings, el2));
            }
            
            energySettings.Corrections = corrections.ToArray();
        }

        public static AbsoluteOpticalSettings CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters(
        this ISemMeaEnergyLevelSettingParameters pars, double scanRotation_deg, bool useAlignments)
        {
            var os = new AbsoluteOpticalSettings();

            // Null parameters yield a default settings object instead of an exception.
            if (pars == null) return os;

            // The position shift is always applied, whatever useAlignments is, converted to a beam
            // shift for the given scan rotation.
            if (pars.PositionShift != null) os.ImageShift = new StageXYCorrection(pars.PositionShift).ToBeamShift(scanRotation_deg);
            if (useAlignments)
            {
                if (pars.SourceTilt != null) os.SourceTilt = pars.SourceTilt.Clone();
                // Gain, Offset and WorkingDistance are assigned without a Clone call, unlike the
                // other parameters. Gain maps to Contrast and Offset maps to Brightness.
                if (pars.Gain != null) os.Contrast = pars.Gain;
                if (pars.Offset != null) os.Brightness = pars.Offset;
                if (pars.WorkingDistance != null) os.WD = pars.WorkingDistance;
                if (pars.LensAlignment != null) os.LensAlign = pars.LensAlignment.Clone();
                if (pars.StigmatorCenteringX != null) os.StigmatorCenteringX = pars.StigmatorCenteringX.Clone();
                if (pars.StigmatorCenteringY != null) os.StigmatorCenteringY = pars.StigmatorCenteringY.Clone();
                if (pars.Stigmator != null) os.Stigmator = pars.Stigmator.Clone();
            }

            return os;
        }



    }
}
