// Stand-in for the host SEM plug-in: Rendario.Applications.Perseus.Plugin.SEM.Interfaces
namespace Rendario.Applications.Perseus.Plugin.SEM.Interfaces
{
    public interface IVsJobSettings { }
}
