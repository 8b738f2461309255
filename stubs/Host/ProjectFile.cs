// Stand-in for the host application (Maps / Perseus): the project file (JSON) the host opens.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Maps.Plugins.Data
{
    /// <summary>
    /// The project as the host reads it from disk. Each part of the stand-in world reads its own section:
    /// the host (data folder, tile layers, surface analysis area), the SEM plug-in (job type, SBFI settings,
    /// application settings, the acquisition parameters of each tile layer) and the microscope.
    /// </summary>
    public partial class ProjectFile
    {
        public string DataFolder { get; set; } = "data";
        public List<TileLayerData> TileLayers { get; set; } = new List<TileLayerData>();
        public SurfaceAnalysisAreaData SurfaceAnalysisArea { get; set; }
        public SemData Sem { get; set; } = new SemData();
        public MicroscopeData Microscope { get; set; } = new MicroscopeData();

        /// <summary>Folder of the project file; relative paths in it are taken from there.</summary>
        [JsonIgnore]
        public string Folder { get; private set; } = ".";

        public static ProjectFile Load(string path)
        {
            var project = JsonConvert.DeserializeObject<ProjectFile>(File.ReadAllText(path));
            project.Folder = Path.GetDirectoryName(Path.GetFullPath(path));
            return project;
        }

        [JsonIgnore]
        public string DataFolderPath => Path.Combine(Folder, DataFolder);
    }

    /// <summary>A tile layer: its geometry (host part) and its acquisition parameters (SEM plug-in part).</summary>
    public partial class TileLayerData { }

    /// <summary>The surface analysis area used for debris checking (an annotation layer with its parameters).</summary>
    public partial class SurfaceAnalysisAreaData { }

    /// <summary>The SEM plug-in's part: job type, SBFI (VS job) settings and application settings.</summary>
    public partial class SemData { }

    /// <summary>The microscope's starting state, the sample it shows, the drift per cut and the cuts with debris.</summary>
    public partial class MicroscopeData { }
}
