// Stand-in for the host SEM plug-in: Plugin.SEM.Interfaces
namespace Plugin.SEM.Interfaces
{
    public interface ISemProjectHelper { }
    public interface ISemAcquisitionParameters { }
    public interface ISemTilelayerAcquisitionJobParameters { }
    public interface ISemJobParameters { }
    public interface ISemParametersSynchronizer { }
    public interface ISemSettingsService { }
    public interface ISemTileLayerListService { }
    public interface ISemTileLayerManager { }
    public interface IAutofunctionDefinition { }
    public interface ISelectedTileList { }
    public interface IDebrisAnalysisSettings { }
    public interface ITerminatableJob { }
    public interface IFocusSettings { }
    public interface IFocusInterpolationData { }
    public interface IFocusStackingData { }
    public enum FocusStrategy { }
    public interface IMapsInteroperability { }
    public interface ITimeEstimator { }
    public interface ISurfaceAnalysisAreaParameters { }
    public interface IVsAcquisitionParameters { }
    public interface IQuadDefinition { }
    public interface ISemMeaSettingsCheckable { }
    public interface ISemMeaEnergyLevel { }
    public interface ISemMeaEnergyLevelSettingParameters { }
    public interface IPositionAlignmentSettings { }
    public interface ISemJobEngineAdapter { }
    public interface IAutofunction { }
    public interface IImageAnalysisSettings { }
    public class StagePositionChangedEventArgs { }
    public class SamplePlaneChangedEventArgs { }
    public class ChamberPumpingStateHolder { }
    public class Pair<T> { }
    public class Pair { }
    public class AutofunctionsHelper { }
    public enum SemPluginState { }
    public class PluginGuidHolder { }
    public interface ISemAppSettings { }
    public class BriefAlignmentTriggerSettings { }
}
