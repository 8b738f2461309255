// Stand-in for the host SEM plug-in: the acquisition manager (optical settings and view moves, through the microscope manager).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Maps.Plugins.Data;

namespace Plugin.SEM.Interfaces
{
    /// <summary>Optical settings go to the microscope (image shift as beam shift) and are read back from it.</summary>
    public class AcquisitionManager : Recorder, IAcquisitionManager
    {
        private readonly ISemMicroscopeManager microscopeManager;

        public AcquisitionManager(ISemMicroscopeManager microscopeManager)
        {
            this.microscopeManager = microscopeManager;
        }

        public void SetSemEnergyLevelOpticalSettings(AbsoluteOpticalSettings opticalSettings, BeamType beamType, int quadIndex)
        {
            if (opticalSettings == null) return;
            microscopeManager.ApplyOpticalSettings(opticalSettings, beamType, quadIndex);
            if (opticalSettings.ImageShift != null)
            {
                microscopeManager.Stage.SetBeamShift(beamType, new Pair<double>(opticalSettings.ImageShift.DeltaX, opticalSettings.ImageShift.DeltaY));
            }
            Record("Optical settings set ({0}, quad {1}): {2}", beamType, quadIndex, opticalSettings.MakeInfo());
        }

        /// <summary>The settings now in force; the image shift is the one given (the beam shift holds other corrections too).</summary>
        public AbsoluteOpticalSettings ReadOpticalSettingsFromMicroscope(BeamShiftXYCorrection imageShift, int quadIndex, BeamType beamType)
        {
            var settings = microscopeManager.ReadOpticalSettings(beamType, quadIndex);
            settings.ImageShift = imageShift == null ? null : new BeamShiftXYCorrection(imageShift);
            return settings;
        }

        /// <summary>Stage to the position; the correction as beam shift when asked, else no beam shift.</summary>
        public bool MoveViewToXY_WithOrWithoutCorrection(AcquisitionPosition position, BeamShiftXYCorrection correction, bool useCorrection, BeamType beamType)
        {
            if (position == null) return false;
            microscopeManager.Stage.MoveTo(position.ToBasePosition(), SemPositionParameters.GetAcquisitionNoCorrection(beamType));
            var shift = useCorrection && correction != null ? correction : new BeamShiftXYCorrection(0, 0);
            microscopeManager.Stage.SetBeamShift(beamType, new Pair<double>(shift.DeltaX, shift.DeltaY));
            Record("View moved ({0}) to {1} beam shift {2}", beamType, position, shift);
            return true;
        }

        /// <summary>The new correction on top of the current one, as beam shift (no beam shift limits known here).</summary>
        public void ApplyCorrection_BeamShiftOnlyIfPossible(AcquisitionPosition position, BeamShiftXYCorrection currentCorrection,
            BeamShiftXYCorrection newCorrection, BeamType beamType)
        {
            var shift = (currentCorrection ?? new BeamShiftXYCorrection(0, 0)) + newCorrection;
            microscopeManager.Stage.SetBeamShift(beamType, new Pair<double>(shift.DeltaX, shift.DeltaY));
            Record("Correction applied ({0}) at {1}: current {2} + new {3} = beam shift {4}", beamType, position, currentCorrection, newCorrection, shift);
        }

        private void Record(string format, params object[] args)
        {
            base.Record(string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
