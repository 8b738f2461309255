// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces.Services
using System;
using Maps.Common.PerseusBase;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IServiceLocator
    {
        T GetService<T>() where T : class;
    }

    public interface IJobDirector
    {
        event EventHandler Completed;
        event EventHandler<JobEventArgs> JobCompleted;
        event EventHandler<JobEventArgs> JobStopped;
        event EventHandler<JobEventArgs> JobDequeued;
        event EventHandler CurrentJobChanged;

        IJob CurrentJob { get; }
        bool IsPreempting { get; }

        void PreemptJob(IJob job);
        void QueueJob(IJob job);
    }

    public interface IAcquisitionJobDirector : IJobDirector
    {
        /// <summary>The plug-in's start hands its job engine to the host with this.</summary>
        void RegisterEngine(IJobEngine engine);
    }

    public interface ISystemLockService
    {
        IDisposable Lock(object lockObject);
    }

    public interface IApplicationService { }

    public interface IConfigurationProvider
    {
        string DataFolder { get; }

        string GetTileLayerDataFolder(ITileLayer tileLayer);
    }

    public interface ILayersManagerService { }
    public interface ISelectionService { }
    public interface IDispatcherService { }
    public interface IImageDataService { }
    public interface IMenuPopulationService { }
    public interface IProcessingManagerService { }
}
