using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM
{
    /// <summary>
    /// Pairs tile-layer job parameters with their acquisition parameters. IsAcquired writes through
    /// to the job parameters.
    /// </summary>
    public class TileLayerJobRecord
    {
        private readonly ISemAcquisitionParameters semAcquisitionParameters;

        public TileLayerJobRecord(ISemTilelayerAcquisitionJobParameters jobPar, ISemAcquisitionParameters semAcquisitionParameters)
        {
            this.JobPar = jobPar;
            this.semAcquisitionParameters = semAcquisitionParameters;
        }

        public ISemTilelayerAcquisitionJobParameters JobPar { get; }

        /// <summary>
        /// Selection and job type are read from the acquisition parameters on each access, so they
        /// reflect later changes.
        /// </summary>
        public bool SelectedForAcquisition => this.semAcquisitionParameters.IsSelectedForAcquisition;

        public JobType JobType => this.semAcquisitionParameters.CurrentJobType;

        /// <summary>
        /// If the job was acquired successfully.
        /// </summary>
        public bool IsAcquired { get => this.JobPar.IsAcquired; set => this.JobPar.IsAcquired = value; }

        /// <summary>
        /// If the job was sucesfully aligned.
        /// </summary>
        public bool IsAligned { get; set; }

        /// <summary>
        /// If the job is being acquired at this time.
        /// </summary>
        public bool IsBeingAcquired { get; set; }

        /// <summary>
        /// If the job is being aligned at this time.
        /// </summary>
        public bool IsBeingAligned { get; set; }
    }
}
