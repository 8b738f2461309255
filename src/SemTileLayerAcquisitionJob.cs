/*
 * Runs one tileset acquisition over several energies. It marks the parameters Active and may move
 * the stage. It then runs the reference-energy subjob and reuses that same parameter object for
 * every other energy in permutation order. At the end it returns the beam to the reference energy.
 * Progress is split evenly across the energy levels and copied back to the parameters through a
 * hook. A subjob result that is not OK ends Execute early. The finally block sets Finished only
 * when the result is OK and the parameters are marked last, and Scheduled otherwise. SetParameters
 * must run before Execute, since every step reads AcquisitionParameters.
 */
using System;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.LoggingService;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Common.Metadata;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Infrastructure;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class SemTileLayerAcquisitionJob : SemTileLayerJob
    {
        /// <summary>
        /// This offset is added to each energy's progress range; at 0 the ranges together span 0 to
        /// 100.
        /// </summary>
        private readonly double Progress_part0 = 0;

        /// <summary>
        /// Both subjobs are created by BindSubJobs near the start of Execute, and OnAbort stops
        /// both.
        /// </summary>
        private ReferenceEnergyAcquisitionJob referenceEnergyAcquisitionJob;
        private OtherEnergyAcquisitionJob otherEnergyAcquisitionJob;

        public SemTileLayerAcquisitionJob()
            : base()
        {
            Name = "SemTileLayerAcquisitionJob";
            DisplayName = "ME Acquisition";
        }

        public void SetParameters(SemTilelayerAcquisitionJobParameters pars)
        {
            Parameters = pars;
        }

        SemTilelayerAcquisitionJobParameters AcquisitionParameters
        {
            get
            {
                // "as" yields null when Parameters is of another type, and every member that reads
                // this property then throws.
                return this.Parameters as SemTilelayerAcquisitionJobParameters;
            }
        }


        private void BindSubJobs()
        {
            referenceEnergyAcquisitionJob = JobsFactory.Create<ReferenceEnergyAcquisitionJob>();
            otherEnergyAcquisitionJob = JobsFactory.Create<OtherEnergyAcquisitionJob>();
        }


        protected override void OnAbort()
        {
            referenceEnergyAcquisitionJob.Stop(StopType.Abort);
            otherEnergyAcquisitionJob.Stop(StopType.Abort);
        }

        protected override void AfterExecution()
        {
            base.AfterExecution();
            // Only an Active state goes back to Scheduled, so a Finished state set in Execute's
            // finally block is kept; OnJobEnded pairs with the OnJobStarted call in Execute.
            if (AcquisitionParameters.JobState == JobState.Active) SetJobState(JobState.Scheduled);
            SemParametersSynchronizer.OnJobEnded();
        }

        protected override void AfterAbortException()
        {
            base.AfterAbortException();
            // Both exception paths reset the state to Scheduled, however far the acquisition got.
            SetJobState(JobState.Scheduled);
        }

        protected override void AfterOtherException(Exception exc)
        {
            base.AfterOtherException(exc);
            SetJobState(JobState.Scheduled);
        }

		protected override void Execute()
		{
			base.Execute();

            try
            {
                SetJobState(JobState.Active);

                // From here on the hook copies this job's progress into the parameter object.
                Set_SetProgressHookAction(PropagateProgressToParameterClass);

                SemParametersSynchronizer.OnJobStarted();

                Log.Info(this, "Execute: " + AcquisitionParameters.Tileset.TilesetParameters.Name);

                BindSubJobs();

                AbortionPoint();


                Tileset tileset = AcquisitionParameters.Tileset;

                STEP("== Acquiring Tileset '{0}' ==", tileset.TilesetParameters.Name);

                PrepareStageIfNeeded(tileset);


                //Acquire reference energy
                int acquiredEnergy = 0;
                int refEnergyIndex = tileset.EnergySettings.ReferenceEnergyIndex;
                // acquiredEnergy counts energies from 1 upward and picks the progress slice in
                // FillAcquisitionParameters.
                acquiredEnergy++;
                EnergyAcquisitionJobParameters refEnergyParameters = new EnergyAcquisitionJobParameters(tileset.Guid);
                FillAcquisitionParameters(refEnergyParameters, referenceEnergyAcquisitionJob, tileset, acquiredEnergy, refEnergyIndex);


                // The beam type comes from values that FillAcquisitionParameters has just filled
                // in through FromTileset, so filling must come first.
                TurnBeamOn(refEnergyParameters.OtherSettings.BeamType);


                ExecuteSubjob(referenceEnergyAcquisitionJob);


                SetRegistrationResult(refEnergyParameters);

                // A failed reference run ends Execute here, skipping the other energies, the HTML
                // refresh and the switch back to the reference energy.
                if (referenceEnergyAcquisitionJob.Result.Status != JobResultsEnum.OK)
                    return;


                // The drift correction from the reference run is saved here so it can be written
                // back onto the shared parameter object after each refill.
                BeamShiftXYCorrection LongTermCorrectionFOV = refEnergyParameters.LongTermCorrection;


                foreach (int energyIndex in tileset.EnergySettings.EnergyOrderingPermutation)
                {
					// The reference index is skipped if it appears in the permutation, because it
					// has already been acquired.
					if (energyIndex != refEnergyIndex)
					{
						AbortionPoint();

						acquiredEnergy++;
						// The reference run's parameter object is refilled for this energy instead
						// of a new one being built.
						FillAcquisitionParameters(refEnergyParameters, otherEnergyAcquisitionJob, tileset, acquiredEnergy, energyIndex);
						refEnergyParameters.LongTermCorrection = LongTermCorrectionFOV;
						ExecuteSubjob(otherEnergyAcquisitionJob);
						SetRegistrationResult(refEnergyParameters);

						if (otherEnergyAcquisitionJob.Result.Status != JobResultsEnum.OK)
							return;
					}
                }

				AbortionPoint();

				SetResult(JobResult.OK());

                SetProgress(100);

                RefreshHTMLOfflineData();

                SwitchBackToReferenceEnergyIfNeeded(refEnergyParameters);
            }
            finally
            {
				// An early return leaves the result non-OK, which routes the job to Scheduled.
				if (Result.Status == JobResultsEnum.OK && AcquisitionParameters.IsLast)
				{
					SetJobState(JobState.Finished);
				}
				else
				{
					SetJobState(JobState.Scheduled);
				}
            }
		}

		protected override void Cleanup()
		{
			base.Cleanup();

            MicroscopeManager.Stage.ClearBeamPositionCorrection();
            MicroscopeManager.Stage.ClearMechanicalPositionCorrection();
        }

        private void SetRegistrationResult(EnergyAcquisitionJobParameters acqusitionParameters)
        {
            // Only a failed registration with long-term correction in use affects the job-level
            // flag. The AND keeps that flag false once any energy fails. The subjob flag is set
            // back to true because the same object is reused for the next energy.
            if (acqusitionParameters.UseLongTermDriftCorrection && !acqusitionParameters.RegistrationSuccessful)
            {
                AcquisitionParameters.RegistrationSuccessful &= acqusitionParameters.RegistrationSuccessful;
                acqusitionParameters.RegistrationSuccessful = true;
            }
        }

        private void SetJobState(JobState jobState)
        {
            AcquisitionParameters.JobState = jobState;
        }

        private void FillAcquisitionParameters(EnergyAcquisitionJobParameters acqusitionParameters, EnergyAcquisitionJob acquisitionJob, Tileset tileset, int acquiredEnergy, int energyIndex)
        {

            // With 4 levels each energy gets 25, so the second acquired energy covers 25 to 50.
            // With zero levels the divisor becomes 1, which avoids an infinite slice.
            double energyPart = 100.0 / (tileset.EnergySettings.EnergyLevels.Length != 0 ? tileset.EnergySettings.EnergyLevels.Length : 1);

            acqusitionParameters.FromTileset(tileset, energyIndex, AcquisitionParameters.Autofunctions);

            // IsLast reaches the subjob only for the last entry in permutation order, and only
            // when this tileset job is itself the last.
            if (AcquisitionParameters.IsLast && tileset.EnergySettings.EnergyOrderingPermutation.Last() == energyIndex) acqusitionParameters.IsLast = true;


            acqusitionParameters.SelectedTileLists = AcquisitionParameters.SelectedTileLists;

            acquisitionJob.SetParameters(acqusitionParameters);

            acquisitionJob.SetIndexOfPhysicalPlane(AcquisitionParameters.PhysicalPlane, AcquisitionParameters.StartingCutPlane);
            acquisitionJob.SetProgressPortion(Progress_part0 + energyPart * (acquiredEnergy - 1), Progress_part0 + energyPart * acquiredEnergy);
        }

        private void PrepareStageIfNeeded(Tileset tileset)
        {
            // The stage moves only when Z or any angle is given. X and Y stay at the current stage
            // position. Degrees become radians, so 90 becomes π/2, and a null angle stays null
            // through the arithmetic.
            if (tileset.CenterPosition.R_Deg != null || tileset.CenterPosition.AT_Deg != null || tileset.CenterPosition.BT_Deg != null || tileset.CenterPosition.Z != null)
            {
                double x, y;
                x = MicroscopeManager.Stage.CurrentStagePosition.X.Value.Meters;
                y = MicroscopeManager.Stage.CurrentStagePosition.Y.Value.Meters;
                STEP(string.Format("Moving stage to initial position if needed: X={0} Y={1} Z={2} R={3}, AT={4}, BT={5}", x, y, tileset.CenterPosition.Z, tileset.CenterPosition.R_Deg, tileset.CenterPosition.AT_Deg, tileset.CenterPosition.BT_Deg));
                Position p = new Position(x, y, tileset.CenterPosition.Z, (tileset.CenterPosition.R_Deg * Math.PI) / 180, (tileset.CenterPosition.AT_Deg * Math.PI) / 180, (tileset.CenterPosition.BT_Deg * Math.PI) / 180);

                MicroscopeManager.Stage.MoveTo(p, SemPositionParameters.Default);
            }
		}

		private void SwitchBackToReferenceEnergyIfNeeded(EnergyAcquisitionJobParameters pars)
		{
			// Errors are logged rather than rethrown, so a failed switch-back does not undo the OK
			// result already set.
			try
			{
				STEP("SwitchBackToReferenceEnergyIfNeeded");

				// Any missing piece makes the switch-back a silent no-op.
				if (pars == null)
					return;

				if (pars.ReferenceOpticalSettings == null)
					return;

				if (pars.OtherSettings == null)
					return;

				if (pars.ReferenceEnergyLevel == null)
					return;

				BeamType beamType = pars.OtherSettings.BeamType;
				int quadIndex = pars.OtherSettings.ReferenceQuad.Index;
				var referenceHV = pars.ReferenceEnergyLevel.HV.Value;


				MicroscopeManager.SetBeamHighVoltage(beamType, referenceHV);
				AcquisitionManager.SetSemEnergyLevelOpticalSettings(pars.ReferenceOpticalSettings, beamType, quadIndex);
			}
			catch (Exception exc)
			{
				Log.Error(this, "Could not switch back to reference energy.", exc);
			}
		}

		private void RefreshHTMLOfflineData()
		{
			STEP("RefreshHTMLOfflineData");

			SemParametersSynchronizer.RefreshHTMLOfflineData();
		}

        private void PropagateProgressToParameterClass()
        {
            // Progress runs from 0 to 100 and the parameters hold a fraction, so 75 becomes 0.75.
            AcquisitionParameters.Progress = Progress / 100;
        }
	}
}
