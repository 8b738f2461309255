// Stand-in for the host SEM plug-in: Plugin.SEM.Interfaces.Enums
namespace Plugin.SEM.Interfaces.Enums
{
    public enum AligningType
    {
        Full,
        Brief,
        Local,
        Once,
        CustomTileList,
        LocalAndCustomTileList,
        Fast,
        LensAlignment
    }

    public enum JobType
    {
        Acquisition,
        Manual,
        MultiEnergy,
        HAADF,
        Sbfi,
        VerySmartAcquisition,
        LoadedProject
    }

    public enum AcquisitionOrder
    {
        Raster,
        Serpentine,
        SpiralInward,
        SpiralOutward
    }

    public enum BeamMode { }

    public enum AutofunctionType { }

    public enum SemAcquisitionResult
    {
        OK,
        Ok = OK,
        Canceled,
        Aborted,
        Error,
        UnspecifiedFailure
    }
}
