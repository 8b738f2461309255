// Stand-in for the host application (Maps / Perseus): Maps.Plugins.Interfaces
using System;
using System.Collections.Generic;
using Maps.Common.PerseusBase;
using Maps.Plugins.DataTypes;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Common.Quantities;

namespace Maps.Plugins.Interfaces
{
    public interface IJob { }

    public interface IJobEngine
    {
        event EventHandler<JobErrorEventArgs> Error;
        event EventHandler CanStartChanged;
        event EventHandler Completed;
        event EventHandler Stopped;
        event EventHandler CurrentActivityDescriptionChanged;
        event EventHandler ProgressChanged;
        event EventHandler StateChanged;
        event EventHandler<WarningEventArgs> Warning;

        Guid EngineGuid { get; }
        bool UsesMicroscope { get; }
        string CurrentActivityDescription { get; }
        IJob CurrentJob { get; }
        double Progress { get; }
        JobState State { get; }
        bool SupportsStop { get; }
        bool CanStart { get; }

        bool CanServeJob(IJob job);
        bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple);
        void Start(IJob job);
        void Pause();
        void Stop();
        void Abort();
    }

    public interface ITileMetadata
    {
        int Column { get; }
        int Row { get; }
        bool Queued { get; set; }
    }

    public interface ITileMetadataCollection : IEnumerable<ITileMetadata>
    {
        ITileMetadata this[int column, int row] { get; }
    }

    public interface ITileLayer
    {
        event EventHandler<string> DataSizeParameterChanged;

        Guid Guid { get; }
        string DisplayName { get; }
        LayerPermission Permissions { get; set; }
        Position Origin { get; }
        Angle ScanRotation { get; }
        int ColumnCount { get; }
        int RowCount { get; }
        double OverlapX { get; }
        double OverlapY { get; }
        Length TileHfw { get; }
        int TilePixelWidth { get; }
        int TilePixelHeight { get; }
        AcquisitionOrder TileAcquisitionOrder { get; }
        ITileMetadataCollection Tiles { get; }
        bool HasAcquiredTiles { get; }
        int FirstPlaneIndex { get; }
    }

    public interface IAnnotationLayer
    {
        Guid Guid { get; }
        string DisplayName { get; }
        Angle Rotation { get; }
        Length Width { get; }
        Length Height { get; }

        Position GetTransformedOrigin();
    }

    public static class LayerValueExtensions
    {
        public static Position ToBaseType(this Position position)
        {
            return position;
        }

        public static Angle ToBaseType(this Angle angle)
        {
            return angle;
        }
    }

    public interface ISingleAcquisitionJob { }
    public interface ITilePreviewJob { }
    public interface ISbfiJobParamaters : global::Plugin.SEM.Interfaces.ISemJobParameters { }
}
