// Stand-in for the host application (Maps / Perseus): the configuration provider (where a tile layer's data goes).
using System.IO;

namespace Maps.Plugins.Interfaces.Services
{
    public class ConfigurationProvider : IConfigurationProvider
    {
        /// <summary>Built with the project's data folder (ProjectFile.DataFolderPath).</summary>
        public ConfigurationProvider(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
        }

        public string DataFolder { get; }

        /// <summary>DataFolder/&lt;tile layer display name&gt;, created when missing.</summary>
        public string GetTileLayerDataFolder(ITileLayer tileLayer)
        {
            var name = tileLayer.DisplayName;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = tileLayer.Guid.ToString();
            }

            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }

            var folder = Path.Combine(DataFolder, name);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
