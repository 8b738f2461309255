/*
 * Copies each focus setting from a source interface onto a FocusSettings job object in place, with
 * no validation or conversion, so the job sees exactly the strategy, fixed values and
 * interpolation or stacking data that the source reports.
 */
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public static class FocusExtensionMethods
    {    
        /// <summary>
        /// The tileset setup calls this right after creating a new FocusSettings, so every listed
        /// field is overwritten.
        /// </summary>
        public static void FromFocusSettings(this FocusSettings focusJobSettings, IFocusSettings sourceParamsFocusSettings)
        {
            focusJobSettings.CurrentFocusStrategy       = sourceParamsFocusSettings.CurrentFocusStrategy;
            focusJobSettings.UseFocalPlane              = sourceParamsFocusSettings.UseFocalPlane;
            focusJobSettings.FixedFocusValue            = sourceParamsFocusSettings.FixedFocusValue;
            focusJobSettings.FocusInterpolationData     = sourceParamsFocusSettings.FocusInterpolationData;
            focusJobSettings.FocusStackingData          = sourceParamsFocusSettings.FocusStackingData;
            focusJobSettings.FixedFocusPosition         = sourceParamsFocusSettings.FixedFocusPosition;
            focusJobSettings.FocalPlaneAvailable        = sourceParamsFocusSettings.FocalPlaneAvailable;
        }
    }
}
