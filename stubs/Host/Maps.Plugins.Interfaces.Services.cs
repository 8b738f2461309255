// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces.Services
namespace Maps.Plugins.Interfaces.Services
{
    public interface IServiceLocator { }
    public interface IAcquisitionJobDirector { }
    public interface IJobDirector { }
    public interface ISystemLockService { }
    public interface IApplicationService { }
    public interface IConfigurationProvider { }
    public interface ILayersManagerService { }
    public interface ISelectionService { }
    public interface IDispatcherService { }
    public interface IImageDataService { }
    public interface IMenuPopulationService { }
    public interface IProcessingManagerService { }
}
