/*
 * Sets the microscope working distance for the job's beam from the focus settings in its
 * parameters, then logs how long that took. SetParameters must run before Execute, which reads the
 * parameters without a null check. Execute picks one branch by strategy. Interpolated fits a plane
 * through three stage points and their working distances, and evaluates it at the current stage
 * X/Y. Fixed uses a set value, or a value from the focal reference plane service when
 * UseFocalPlane is on. The runtime is logged in every case, even when no focus is applied.
 */
using System;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Maps.LoggingService;
using Rendario.Applications.SAL;
using Maps.Plugin.SEM.API;
using Plugin.SEM.Interfaces;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using Length = Rendario.Common.Quantities.Length;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Common;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.Acquisition
{
	public class FocusJob : Job
	{
		private FocusJobParameters parameters;

		private IJobEstimationStatisticsService JobEstimationStatisticsService => JobTools.JobEstimationStatisticsService;

		public FocusJob()
		{
			Name = "FocusJob";
		}

		/// <summary>
		/// Stores the settings that Execute reads; a null argument makes Execute throw at its first
		/// line.
		/// </summary>
		public void SetParameters(FocusJobParameters parameters)
		{
			this.parameters = parameters;
		}

		protected override void Execute()
		{
			var executeStartTime = DateTime.Now;
			FocusSettings focusSettings = parameters.FocusSettings;
			// With no settings or strategy None, the working distance is left as it is, but the
			// runtime is still logged below.
			if (focusSettings != null && focusSettings.CurrentFocusStrategy != FocusStrategy.None)
			{
				SetActivityDescription("Setting focus strategy...");
				if (focusSettings.CurrentFocusStrategy == FocusStrategy.Interpolated)
				{
					SetInterpolatedFocus(focusSettings, parameters.BeamType);
				}
				if (focusSettings.CurrentFocusStrategy == FocusStrategy.Fixed)
				{
					SetFixedFocus(focusSettings, parameters.BeamType);
				}
			}
			
			// The settings are converted to a JObject by serializing to JSON and parsing again; an
			// empty object is logged when there are none.
			this.JobEstimationStatisticsService.LogJobRuntime(
				nameof(FocusJob),
				parameters.FocusSettings != null ? JObject.Parse(JsonConvert.SerializeObject(parameters.FocusSettings)) : new JObject(),
				DateTime.Now - executeStartTime);
		}

		private void SetInterpolatedFocus(FocusSettings focusSettings, BeamType beamType)
		{
			var interpolationData = focusSettings.FocusInterpolationData;
			// If the interpolation data is missing or not valid, the method returns and the
			// working distance stays unchanged.
			if (focusSettings.FocusInterpolationData == null || !interpolationData.AreValid)
			{
				return;
			}
			var position = MicroscopeManager.SalMicroscope.Positioning.GetPosition(PositioningCoordinateSystem.StageZAbsolute);
			// Each of the three stage locations is given as X/Y in meters with its own working
			// distance; the first location's rotation in degrees is passed, or 0 when it has none.
			var focusPlane = new Plane(
				new Pair<double>(interpolationData.StageLocation1.Value.X.Value.Meters, interpolationData.StageLocation1.Value.Y.Value.Meters), interpolationData.WorkingDistance1, 
				new Pair<double>(interpolationData.StageLocation2.Value.X.Value.Meters, interpolationData.StageLocation2.Value.Y.Value.Meters), interpolationData.WorkingDistance2,
				new Pair<double>(interpolationData.StageLocation3.Value.X.Value.Meters, interpolationData.StageLocation3.Value.Y.Value.Meters), interpolationData.WorkingDistance3, 
				interpolationData.StageLocation1?.R?.Degrees ?? 0);
			// The plane is evaluated at the current stage X/Y, with the stage rotation in radians
			// or 0 if there is none.
			var z = focusPlane.GetZ(new Pair<double>(position.X.Value, position.Y.Value), position.R?.GetValue(AngleUnit.Radians) ?? 0);

			MicroscopeManager.SetWorkingDistance(beamType, new Length(z), true);
		}
		private void SetFixedFocus(FocusSettings focusSettings, BeamType beamType)
		{
			var stagePosition = MicroscopeManager.SalMicroscope.Positioning.GetPosition(PositioningCoordinateSystem.StageZAbsolute).ToBaseType();
			// The fixed value is the default; with UseFocalPlane on, the service computes the
			// focus from the current stage position, the stored reference position and the fixed
			// value.
			Length focus = new Length(focusSettings.FixedFocusValue.Meters);
			if (focusSettings.UseFocalPlane)
			{
				focus = new Length(SemJobHelper.FocalReferencePlaneService.GetFocus(stagePosition, focusSettings.FixedFocusPosition, focusSettings.FixedFocusValue).Meters);
			}
			MicroscopeManager.SetWorkingDistance(beamType, focus, true);
		}
	}
}
