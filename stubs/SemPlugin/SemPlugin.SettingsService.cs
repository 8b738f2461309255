// Stand-in for the host SEM plug-in: the application settings service (settings from the project file, defaults when absent).
using Maps.Plugins.Data;

namespace Plugin.SEM.Interfaces
{
    public class SemSettingsService : ISemSettingsService
    {
        public SemSettingsService(SemData sem)
        {
            Data = sem?.AppSettings ?? new SemAppSettingsData();
        }

        /// <summary>The settings themselves, settable by the example or a test.</summary>
        public SemAppSettingsData Data { get; }

        public ISemAppSettings Settings => Data;
    }
}
