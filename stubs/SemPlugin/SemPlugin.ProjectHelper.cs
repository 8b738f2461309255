// Stand-in for the host SEM plug-in: the project helper (tile layers and their parameters, SBFI settings, job type, surface analysis area).
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Interfaces;

namespace Plugin.SEM.Interfaces
{
    public class SemProjectHelper : ISemProjectHelper
    {
        private readonly List<ITileLayer> tileLayers;
        private readonly Dictionary<Guid, SemAcquisitionParameters> parameters = new Dictionary<Guid, SemAcquisitionParameters>();
        private readonly IAnnotationLayer surfaceAnalysisArea;
        private readonly SurfaceAnalysisAreaData surfaceAnalysisData;
        private readonly object sync = new object();

        /// <summary>
        /// The project: <paramref name="tileLayers"/> are the host's tile layers in the order of project.TileLayers (whose SEM part
        /// gives their parameters); <paramref name="surfaceAnalysisArea"/> is the host's layer of project.SurfaceAnalysisArea, or null.
        /// </summary>
        public SemProjectHelper(ProjectFile project, IEnumerable<ITileLayer> tileLayers, IAnnotationLayer surfaceAnalysisArea,
            IServiceLocator serviceLocator, ISemSettingsService semSettingsService, IFocalReferencePlaneService focalReferencePlaneService)
        {
            project = project ?? new ProjectFile();
            var sem = project.Sem ?? new SemData();
            this.tileLayers = (tileLayers ?? Enumerable.Empty<ITileLayer>()).ToList();
            this.surfaceAnalysisArea = surfaceAnalysisArea;
            surfaceAnalysisData = project.SurfaceAnalysisArea ?? new SurfaceAnalysisAreaData();
            SemSettingsService = semSettingsService;
            FocalReferencePlaneService = focalReferencePlaneService;
            Maps = new MapsView(serviceLocator);
            CurrentProject = new SemProject(project.Folder);
            SemProjectSettings = new SemProjectSettings(new VsJobSettings(sem.VsJob ?? new SemVsJobData(), OnSemProjectSettingsChanged));
            JobTypeService = new SemJobTypeService(sem.JobType, OnSemProjectSettingsChanged);

            for (int i = 0; i < this.tileLayers.Count; i++)
            {
                var data = project.TileLayers != null && i < project.TileLayers.Count ? project.TileLayers[i] : null;
                parameters[this.tileLayers[i].Guid] = new SemAcquisitionParameters(data, this.tileLayers[i]);
            }
            foreach (var p in parameters.Values.Where(p => !p.Mea.IsCustom))
            {
                if (parameters.TryGetValue(p.Mea.ReferencedTileLayerGuid, out var referenced) && referenced.Mea.IsCustom)
                {
                    p.Mea.UseEnergiesOf(referenced.Mea);
                }
            }
        }

        public event EventHandler<EventArgs<string>> SemProjectSettingsChanged;

        public ISemSettingsService SemSettingsService { get; }
        public IMapsInteroperability Maps { get; }
        public IFocalReferencePlaneService FocalReferencePlaneService { get; }
        public ISemProjectSettings SemProjectSettings { get; }
        public ISemJobTypeService JobTypeService { get; }
        public ISemProject CurrentProject { get; }
        public IReadOnlyList<ITileLayer> TileLayers => tileLayers;

        public ITileLayer FindTilelayer(Guid tileLayerGuid)
        {
            return tileLayers.FirstOrDefault(t => t.Guid == tileLayerGuid);
        }

        /// <summary>The layer's parameters; a layer the project file does not list gets default ones.</summary>
        public ISemAcquisitionParameters GetTilesetParameters(ITileLayer tileLayer)
        {
            if (tileLayer == null) return null;
            lock (sync)
            {
                if (!parameters.TryGetValue(tileLayer.Guid, out var p))
                {
                    p = new SemAcquisitionParameters(null, tileLayer);
                    parameters[tileLayer.Guid] = p;
                }
                return p;
            }
        }

        public IAnnotationLayer GetSurfaceAnalysisArea(out ISurfaceAnalysisAreaParameters parameters)
        {
            parameters = null;
            if (surfaceAnalysisArea == null) return null;
            double? highVoltage = surfaceAnalysisData.HighVoltage;
            if (!highVoltage.HasValue)
            {
                FindTilesetAndParametersWithHighestReferenceEnergy(out var layerParameters);
                highVoltage = layerParameters?.MeaSettings.ReferenceEnergyLevel?.BeamHighVoltage?.RawValue;
            }
            parameters = new SurfaceAnalysisAreaParameters(surfaceAnalysisData, highVoltage);
            return surfaceAnalysisArea;
        }

        /// <summary>The layer whose reference energy has the highest voltage (layers without energies last).</summary>
        public ITileLayer FindTilesetAndParametersWithHighestReferenceEnergy(out ISemAcquisitionParameters tilesetParameters)
        {
            var best = tileLayers
                .Select(t => new { Layer = t, Parameters = GetTilesetParameters(t) })
                .OrderByDescending(x => x.Parameters.MeaSettings.ReferenceEnergyLevel?.BeamHighVoltage?.RawValue ?? double.MinValue)
                .FirstOrDefault();
            tilesetParameters = best?.Parameters;
            return best?.Layer;
        }

        private void OnSemProjectSettingsChanged(string name)
        {
            SemProjectSettingsChanged?.Invoke(this, new EventArgs<string>(name));
        }

        private sealed class MapsView : IMapsInteroperability
        {
            private readonly IServiceLocator locator;

            public MapsView(IServiceLocator locator)
            {
                this.locator = locator;
            }

            public IConfigurationProvider ConfigurationProvider => locator?.GetService<IConfigurationProvider>();
            public IDialogService DialogService => locator?.GetService<IDialogService>();
            public IJobDirector JobDirector => locator?.GetService<IAcquisitionJobDirector>();
        }
    }

    public class SemProject : ISemProject
    {
        public SemProject(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
        }

        public string FileSystemLocation { get; }
    }

    public class SemProjectSettings : ISemProjectSettings
    {
        public SemProjectSettings(IVsJobSettings vsJobSettings)
        {
            VsJobSettings = vsJobSettings;
        }

        public IVsJobSettings VsJobSettings { get; }
    }

    public class SemJobTypeService : ISemJobTypeService
    {
        private readonly Action<string> changed;
        private JobType jobType;

        public SemJobTypeService(JobType jobType, Action<string> changed)
        {
            this.jobType = jobType;
            this.changed = changed;
        }

        /// <summary>Setting it raises SemProjectSettingsChanged("JobType").</summary>
        public JobType JobType
        {
            get => jobType;
            set
            {
                if (jobType == value) return;
                jobType = value;
                changed?.Invoke(nameof(JobType));
            }
        }
    }

    /// <summary>SBFI settings of the project; each setter raises SemProjectSettingsChanged with the property name.</summary>
    public class VsJobSettings : IVsJobSettings
    {
        private readonly SemVsJobData data;
        private readonly Action<string> changed;

        public VsJobSettings(SemVsJobData data, Action<string> changed = null)
        {
            this.data = data;
            this.changed = changed;
        }

        public double SliceThickness { get => Get(() => data.SliceThickness); set => Set(() => data.SliceThickness = value); }
        public int? NumberOfSlicesToPerform { get => Get(() => data.NumberOfSlicesToPerform); set => Set(() => data.NumberOfSlicesToPerform = value); }
        public double CuttingVelocity { get => Get(() => data.CuttingVelocity); set => Set(() => data.CuttingVelocity = value); }
        public int TotalNumberOfSlicesPerformed { get => Get(() => data.TotalNumberOfSlicesPerformed); set => Set(() => data.TotalNumberOfSlicesPerformed = value); }
        public double KnifeBeforeSlice { get => Get(() => data.KnifeBeforeSlice); set => Set(() => data.KnifeBeforeSlice = value); }
        public double KnifeAfterSlice { get => Get(() => data.KnifeAfterSlice); set => Set(() => data.KnifeAfterSlice = value); }
        public double FeedLastCuttingPosition { get => Get(() => data.FeedLastCuttingPosition); set => Set(() => data.FeedLastCuttingPosition = value); }
        public bool AlignAfterMSlices { get => Get(() => data.AlignAfterMSlices); set => Set(() => data.AlignAfterMSlices = value); }
        public int MSlices { get => Get(() => data.MSlices); set => Set(() => data.MSlices = value); }
        public bool AlignAfterNMinutes { get => Get(() => data.AlignAfterNMinutes); set => Set(() => data.AlignAfterNMinutes = value); }
        public int NMinutes { get => Get(() => data.NMinutes); set => Set(() => data.NMinutes = value); }
        public bool CheckDebrisAfterCut { get => Get(() => data.CheckDebrisAfterCut); set => Set(() => data.CheckDebrisAfterCut = value); }

        /// <summary>After a cut: one more slice performed, the feed one slice further.</summary>
        public void SlicePerformed()
        {
            lock (data)
            {
                data.TotalNumberOfSlicesPerformed++;
                data.FeedLastCuttingPosition += data.SliceThickness;
            }
            changed?.Invoke(nameof(TotalNumberOfSlicesPerformed));
        }

        private T Get<T>(Func<T> get)
        {
            lock (data)
            {
                return get();
            }
        }

        private void Set(Action set, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            lock (data)
            {
                set();
            }
            changed?.Invoke(name);
        }
    }

    public class SurfaceAnalysisAreaParameters : ISurfaceAnalysisAreaParameters
    {
        private readonly SurfaceAnalysisAreaData data;

        public SurfaceAnalysisAreaParameters(SurfaceAnalysisAreaData data, double? highVoltage)
        {
            this.data = data;
            HighVoltage = highVoltage;
            EnergySettings = new SemMeaEnergyLevelOptics(data.Optics ?? (data.Optics = new SemOpticsData()));
            LongTermDriftCorrection = SemAcquisitionParameters.ToPair(data.LongTermDriftCorrection) ?? new Pair<double>(0, 0);
        }

        public double PixelSize_NM => data.PixelSizeNm;
        public int LineIntegration => Math.Max(1, data.LineIntegration);
        public int ScanInterlacing => Math.Max(1, data.ScanInterlacing);
        public bool DriftCorrected => data.DriftCorrected;
        public int FrameCount => Math.Max(1, data.Frames);
        public double DwellTime => data.DwellTime;
        public int BitDepth => data.BitDepth;
        public ISemMeaEnergyLevelSettingParameters EnergySettings { get; }
        public double? HighVoltage { get; }
        public double? BeamCurrent => data.BeamCurrent;
        public Pair<double> LongTermDriftCorrection { get; }
    }
}
