// Stand-in for the host SEM plug-in: Rendario.Applications.Perseus.Plugin.SEM.Interfaces
namespace Rendario.Applications.Perseus.Plugin.SEM.Interfaces
{
    public interface IVsJobSettings
    {
        double SliceThickness { get; }
        int? NumberOfSlicesToPerform { get; }
        double CuttingVelocity { get; }
        int TotalNumberOfSlicesPerformed { get; }
        double KnifeBeforeSlice { get; }
        double KnifeAfterSlice { get; }
        double FeedLastCuttingPosition { get; }
        bool AlignAfterMSlices { get; }
        int MSlices { get; }
        bool AlignAfterNMinutes { get; }
        int NMinutes { get; }
        bool CheckDebrisAfterCut { get; }
    }
}
