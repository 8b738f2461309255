/*
 * Aligns every energy level of one tileset by running a single-energy alignment subjob for each
 * level in turn, then leaves the microscope at the reference energy. Execute ends at once with an
 * OK result when the aligning-type selector rejects every autofunction. Otherwise it prepares the
 * shared working variables, applies the tileset's basic settings and turns the beam on. It appends
 * a CSV snapshot of the energy settings before the loop and another after it. One AlignEnergyJob
 * instance is reused for all energies, and its progress is mapped into an equal slice of the
 * 10–100 range. Cleanup clears the stage position corrections and reports the idle state to the
 * UI.
 */
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class AlignEnergiesJob : SemTileLayerJob
    {
        /// <summary>
        /// Serializes AppendToCSV so that two exports on the same instance never write to the file
        /// at the same moment.
        /// </summary>
        private readonly object lockEnergySettingsCSV = new object();

        /// <summary>
        /// Progress is in percent: the first 10 covers setup, and the remaining 90 is split equally
        /// across the energies.
        /// </summary>
        private double Progress_part0 = 10;
        private double Progress_part1 = 90;

        private AligningWorkingVariables w;
        private AlignEnergyJob currentActiveEnergyAligning;

        /// <summary>
        /// These three values are recomputed in Execute; for example, with 3 energies OneEnergy is
        /// 30 and Basepoint is 10.
        /// </summary>
        private double Progress_part1_OneEnergy;
        private double Progress_part1_Basepoint;
        private double Progress_part1_CurrentEnergy_point;

        private AlignEnergiesJobParameters AlignParameters => Parameters as AlignEnergiesJobParameters;

        public AlignEnergiesJob()
        {
            Name = "AlignEnergiesJob";
            DisplayName = "Aligning Of Energies";
        }

        public void SetParameters(AlignEnergiesJobParameters pars)
        {
            Parameters = pars;
        }

        /// <summary>
        /// Called once per Execute; the same subjob instance then receives new parameters for each
        /// energy, and its progress events are forwarded to this job.
        /// </summary>
        private void CreateAlignSingleEnergySubjob()
        {
            currentActiveEnergyAligning = JobsFactory.Create<AlignEnergyJob>();
            currentActiveEnergyAligning.IsSubjob = true;
            currentActiveEnergyAligning.ProgressChanged += Subjob_JobProgressChanged;
        }

        private void Subjob_JobProgressChanged(object sender, double progress_0_100)
        {
            // The subjob's ProgressForParent is already scaled into the portion given by
            // SetProgressPortion, so it is passed on unchanged.
            SetProgress((sender as Job).ProgressForParent);
        }

        protected override void OnAbort()
        {
            // Abort can arrive before Execute has created the subjob, or after a previous abort
            // has cleared it.
            if (currentActiveEnergyAligning == null)
            {
                return;
            }

            currentActiveEnergyAligning.Stop(StopType.Abort);
            currentActiveEnergyAligning = null;
        }

        protected override void Execute()
        {
            Log.Trace(this, "Execute: " + AlignParameters.Tileset.TilesetParameters.Name);
            base.Execute();

            var aligningTypeSelector = AligningHelper.AligningTypeSelector[AlignParameters.AligningType];

            // All returns true for an empty list, so a tileset with no autofunctions also ends
            // here without touching the microscope or the UI state.
            if (AlignParameters.Autofunctions.All(x => !aligningTypeSelector(x, null, default)))
            {
                SetResult(JobResult.OK());
                return;
            }

            SemParametersSynchronizer.NotifyStateToUI(SemPluginState.Initialization);

            CreateAlignSingleEnergySubjob();

            STEP("  Tileset {0}", AlignParameters.Tileset.TilesetParameters.Name);

            SetProgress(Progress_part0 / 2);

            SetActivityDescription("Aligning energies on Tileset {0}", AlignParameters.Tileset.TilesetParameters.Name);
            // w holds the energy settings, quad, tile and beam type that this method and
            // SwitchToEnergy read.
            w = AligningHelper.PrepareWorkingVariables(AlignParameters.Tileset);

            AbortionPoint();
            MicroscopeManager.Imaging.SetBasicSettingsOfTilesetToMicroscope(AlignParameters.Tileset.OtherSettings, w.Quad);

            AbortionPoint();
            TurnBeamOn(AlignParameters.Tileset.OtherSettings.BeamType);

            AbortionPoint();
            Log.Trace(this, string.Format("    Number of energies: {0}  EnergyList: {1}", w.EnergySettings.EnergyLevels.Length, w.EnergySettings.EnergyListInfo()));
            Log.Trace(this, "    Energies: " + w.EnergySettings.EnergyAligningOrderInfo());
            // The first snapshot includes the CSV header; the final snapshot after the loop is
            // appended to the same file without one.
            ExportEnergiesAligningToCSV(true, w.EnergySettings);

            Progress_part1_OneEnergy = Progress_part1 / (w.EnergySettings.EnergyOrderingPermutation.Length);
            Progress_part1_Basepoint = Progress_part0;
            for (int AligningNumber = 0; AligningNumber < w.EnergySettings.EnergyOrderingPermutation.Length; AligningNumber++)
            {
                // Example with 3 energies: AligningNumber 2 starts at 10 + 2 × 30 = 70 and runs to
                // 100.
                Progress_part1_CurrentEnergy_point = Progress_part1_Basepoint + AligningNumber * Progress_part1_OneEnergy;
                SetProgress(Progress_part1_CurrentEnergy_point);

                // The permutation gives the aligning order, so AligningNumber is a position in
                // that order, not an energy index.
                var energyIndex = w.EnergySettings.EnergyOrderingPermutation[AligningNumber];

                var energyAligningPars = Parameters as AlignEnergiesJobParameters;
                // Fresh parameters are built for each energy; only EnergyIndex changes between
                // iterations.
                var jobPars = new AlignEnergyJobParameters(Parameters.TileLayerGuid, AlignParameters.AligningType)
                {
                    Tileset = energyAligningPars.Tileset,
                    Autofunctions = energyAligningPars.Autofunctions,
                    EnergyIndex = energyIndex,
                    CurrentPhysicalPlane = energyAligningPars.CurrentPhysicalPlane
                };

                currentActiveEnergyAligning.SetParameters(jobPars);
                currentActiveEnergyAligning.SetProgressPortion(Progress_part1_CurrentEnergy_point, Progress_part1_CurrentEnergy_point + Progress_part1_OneEnergy);

                ExecuteSubjob(currentActiveEnergyAligning);
            }

            // After the loop the microscope is left at the last aligned energy, so it is switched
            // back to the reference energy with its reconstructed absolute settings.
            SwitchToEnergy(w.EnergySettings, w.EnergySettings.ReferenceEnergyIndex);
            ExportEnergiesAligningToCSV(false, w.EnergySettings);
            SetResult(JobResult.OK());
        }

        /// <summary>
        /// Cleanup runs after both success and abort, so the position corrections are always reset
        /// here.
        /// </summary>
        protected override void Cleanup()
        {
            base.Cleanup();
            MicroscopeManager.Stage.ClearBeamPositionCorrection();
            MicroscopeManager.Stage.ClearMechanicalPositionCorrection();
            SemParametersSynchronizer.NotifyStateToUI(SemPluginState.Idle);
        }

        /// <summary>
        /// The path depends on the tileset Guid, the aligning type and the physical plane, so each
        /// combination gets its own CSV file.
        /// </summary>
        private string GetDirectoryForAligning()
        {
            var alignParameters = (Parameters as AlignEnergiesJobParameters);
            return DataStorageSettings.GetTilesetAligningDataPath(alignParameters.Tileset.Guid, alignParameters.AligningType, alignParameters.CurrentPhysicalPlane);
        }

        /// <summary>
        /// Concurrency thread safe.
        /// </summary>
        public void ExportEnergiesAligningToCSV(bool createHeader, EnergySettings A)
        {
            var dir = GetDirectoryForAligning();
            // FileMode.Append creates a missing file but not a missing folder, so the folder is
            // created first.
            DirUtils.CreateDirectoryForPathIfNeeded(dir);
            string filePath = Path.Combine(dir, DataStorageSettings.FileCsvAligning);

            var lines = A.ExportCSV(createHeader);

            AppendToCSV(filePath, lines);
        }

        /// <summary>
        /// Concurrency thread safe.
        /// </summary>
        private void AppendToCSV(string filePath, string info)
        {
            lock (lockEnergySettingsCSV)
            {
                try
                {
                    // Append mode with only AppendData rights adds to the end of the file or
                    // creates it, and FileShare.ReadWrite lets other readers and writers keep it
                    // open.
                    using (FileStream fs = new FileStream(filePath, FileMode.Append,
                                     FileSystemRights.AppendData, FileShare.ReadWrite, 4096, FileOptions.None))
                    using (StreamWriter logWriter = new StreamWriter(fs))
                    {
                        logWriter.AutoFlush = true;
                        logWriter.WriteLine(info);
                    }
                }
                catch (Exception)
                {
                    // If the file is opened twice, it doesn't matter. We should only skip the particular log.
                }
            }
        }

        /// <summary>
        /// Sets the beam HV and optical settings of the energy and moves the view to the tile position.
        /// </summary>
        /// <param name="energyIndex">index of the energy level</param>
        private bool SwitchToEnergy(EnergySettings A, int energyIndex)
        {
            // Absolute settings are rebuilt as the reference settings plus this energy's stored
            // relative correction.
            var fullOpticalCorrection = OpticalSettingsHelper.CalculateAbsolute(A.Corrections[energyIndex], A.ReferenceEnergyOpticalSettings);

            MicroscopeManager.SetBeamHighVoltage(w.BeamType, A.EnergyLevels[energyIndex].HV.Value);
            AcquisitionManager.SetSemEnergyLevelOpticalSettings(fullOpticalCorrection, w.BeamType, w.Quad);

            // The view is repositioned to the tile, taking into account the image shift of the
            // reconstructed settings.
            return AcquisitionManager.MoveViewToXY_WithOrWithoutCorrection(w.Tile.Position, fullOpticalCorrection.ImageShift, true, w.BeamType);
        }

        protected override void AfterExecution()
        {
            base.AfterExecution();
        }

    }
}
