// Stand-in for the host SEM plug-in: the list of the SBFI tile layer jobs and their marks for the current SBFI round.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Maps.Plugins.Data.Job;
using Maps.Plugins.Interfaces;

namespace Plugin.SEM.Interfaces
{
    public class SemTileLayerListService : ISemTileLayerListService
    {
        private readonly List<Record> records = new List<Record>();

        public event EventHandler<IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters>> JobsScheduledOrErrorChanged;

        /// <summary>Adds a tile layer job (in acquisition order); its IsScheduled follows the parameters' selection.</summary>
        public void Add(ISemTilelayerAcquisitionJobParameters jobParameters, ISemAcquisitionParameters acquisitionParameters)
        {
            lock (records)
            {
                records.Add(new Record(jobParameters, acquisitionParameters));
            }
            if (acquisitionParameters is SemAcquisitionParameters parameters)
            {
                parameters.OnPropertyChanged(nameof(ISemAcquisitionParameters.IsSelectedForAcquisition));
            }
            if (jobParameters is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += JobParameters_PropertyChanged;
            }
        }

        public IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> SbfiModeTilesetsParameters => Select(r => true);

        public IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> SbfiModeTilesetsParametersSelectedForAcquisition => Select(r => r.Selected);

        /// <summary>True when another selected layer takes its energies from this one (not custom, referencing it).</summary>
        public bool IsTileLayerUsedBySomeOtherTilelayerThatIsSelectedForAcquisition(ITileLayer tileLayer)
        {
            return tileLayer != null && Select(r => r.Selected && IsReferencing(r, tileLayer.Guid)).Count > 0;
        }

        public void MarkAllTileLayerJobForRunInSBFIRound()
        {
            Update(r =>
            {
                r.Job.IsAcquired = !r.Selected;
                r.IsBeingAcquired = false;
            });
        }

        /// <summary>Selected layers and the layers whose energies a selected one uses are aligned.</summary>
        public void MarkAllTileLayerJobForAligningInSBFIRound()
        {
            lock (records)
            {
                foreach (var r in records)
                {
                    r.IsAligned = !(r.Selected || records.Any(o => o.Selected && IsReferencing(o, r.Job.TileLayerGuid)));
                    r.IsBeingAligned = false;
                }
            }
        }

        public void ResetProgresses()
        {
            Update(r =>
            {
                if (r.Job is JobBase job)
                {
                    job.Progress = 0;
                }
            });
        }

        public ISemTilelayerAcquisitionJobParameters GetNextForAcquisition()
        {
            lock (records)
            {
                var next = records.FirstOrDefault(r => r.Selected && !r.Job.IsAcquired && !r.IsBeingAcquired);
                if (next == null) return null;
                next.IsBeingAcquired = true;
                return next.Job;
            }
        }

        public ISemTilelayerAcquisitionJobParameters GetNextForBriefAligning()
        {
            lock (records)
            {
                var next = records.FirstOrDefault(r => !r.IsAligned && !r.IsBeingAligned);
                if (next == null) return null;
                next.IsBeingAligned = true;
                return next.Job;
            }
        }

        public void AcquisitionFinishedForThisSbfiRound(ISemTilelayerAcquisitionJobParameters jobParameters)
        {
            Update(r =>
            {
                if (r.Job != jobParameters) return;
                r.Job.IsAcquired = true;
                r.IsBeingAcquired = false;
            });
        }

        public void AligningFinishedForThisSBFIRound(ISemTilelayerAcquisitionJobParameters jobParameters)
        {
            Update(r =>
            {
                if (r.Job != jobParameters) return;
                r.IsAligned = true;
                r.IsBeingAligned = false;
            });
        }

        /// <summary>Raises JobsScheduledOrErrorChanged (also raised when a job's schedule or error changes).</summary>
        public void NotifyJobsScheduledOrErrorChanged()
        {
            JobsScheduledOrErrorChanged?.Invoke(this, SbfiModeTilesetsParameters);
        }

        private void JobParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsScheduled" || e.PropertyName == "ErrorMessage" || e.PropertyName == "CanBeStarted")
            {
                NotifyJobsScheduledOrErrorChanged();
            }
        }

        private static bool IsReferencing(Record record, Guid tileLayerGuid)
        {
            var mea = record.Parameters?.MeaSettings;
            return record.Job.TileLayerGuid != tileLayerGuid && mea != null && !mea.IsCustom && mea.ReferencedTileLayerGuid == tileLayerGuid;
        }

        private IReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> Select(Func<Record, bool> predicate)
        {
            lock (records)
            {
                return records.Where(predicate).Select(r => r.Job).ToList().AsReadOnly();
            }
        }

        private void Update(Action<Record> action)
        {
            lock (records)
            {
                records.ForEach(action);
            }
        }

        private sealed class Record
        {
            public Record(ISemTilelayerAcquisitionJobParameters job, ISemAcquisitionParameters parameters)
            {
                Job = job;
                Parameters = parameters;
            }

            public ISemTilelayerAcquisitionJobParameters Job { get; }
            public ISemAcquisitionParameters Parameters { get; }
            public bool Selected => Job.IsScheduled || (Parameters?.IsSelectedForAcquisition ?? false);
            public bool IsBeingAcquired { get; set; }
            public bool IsAligned { get; set; } = true;
            public bool IsBeingAligned { get; set; }
        }
    }
}
