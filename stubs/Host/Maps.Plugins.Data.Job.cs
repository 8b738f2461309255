// Stand-in for the host application (Maps / Perseus): the base of every job the host queues.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Data.Job
{
    public abstract class JobBase : INotifyPropertyChanged
    {
        private string displayName;
        private bool canBeStarted = true;
        private string errorMessage;
        private string warningMessage;
        private bool isScheduled;
        private JobState jobState;
        private double progress;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler DataSpaceNeededChanged;

        public Guid Guid { get; set; } = Guid.NewGuid();
        public Guid PluginGuid { get; set; }
        public bool UsesMicroscope { get; set; }
        public string DisplayName { get => displayName; set => Set(ref displayName, value); }
        public virtual bool CanBeStarted { get => canBeStarted; set => Set(ref canBeStarted, value); }
        public virtual string ErrorMessage { get => errorMessage; set => Set(ref errorMessage, value); }
        public string WarningMessage { get => warningMessage; set => Set(ref warningMessage, value); }
        public bool IsScheduled { get => isScheduled; set => Set(ref isScheduled, value); }
        public JobState JobState { get => jobState; set => Set(ref jobState, value); }
        public double Progress { get => progress; set => Set(ref progress, value); }

        public virtual Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(new DataSize(0, 0, 0));
        }

        public virtual Task EstimateTimeNeededAsync()
        {
            return Task.CompletedTask;
        }

        protected void OnDataSpaceNeededChanged()
        {
            DataSpaceNeededChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
