// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces
namespace Maps.Plugins.Interfaces
{
    public interface IJob { }
    public interface IJobEngine { }
    public interface ITileLayer { }
    public interface IAnnotationLayer { }
    public interface ISingleAcquisitionJob { }
    public interface ITilePreviewJob { }
    public interface ISbfiJobParamaters { }
}
