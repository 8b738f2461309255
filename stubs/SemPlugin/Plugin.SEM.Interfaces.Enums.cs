// Stand-in for the host SEM plug-in: Plugin.SEM.Interfaces.Enums
namespace Plugin.SEM.Interfaces.Enums
{
    public enum AligningType { }
    public enum JobType { }
    public enum AcquisitionOrder { }
    public enum BeamMode { }
    public enum AutofunctionType { }
    public enum SemAcquisitionResult { }
}
