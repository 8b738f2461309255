// Stand-in for the host SEM plug-in: the microscope manager and its parts (Plugin.SEM.Interfaces)
namespace Plugin.SEM.Interfaces
{
    public interface ISemMicroscopeManager { }
    public interface IAcquisitionManager { }
    public interface ISlicer { }
    public interface IFocalReferencePlaneService { }
    public class SemPositionParameters { }
    public interface ISemStage { }
    public class Plane { }
}
