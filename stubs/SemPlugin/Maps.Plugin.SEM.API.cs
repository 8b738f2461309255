// Stand-in for the host SEM plug-in: Maps.Plugin.SEM.API
using System;
using System.Collections.Generic;
using System.Threading;
using Plugin.SEM.Interfaces.Enums;

namespace Maps.Plugin.SEM.API
{
    public interface IExternalTileAcquisition
    {
        event EventHandler<string> CurrentActivityDescriptionChanged;

        bool RequiresExternalScanModeToBeSet { get; }

        void Acquire(Guid tileSetGuid, int tileColumn, int tileRow, IList<ISemImage> semImages, CancellationToken cancellationToken);
    }

    public interface IExternalAcquisitionAction
    {
        event EventHandler<string> CurrentActivityDescriptionChanged;

        void PerformTileSetPreAcquisitionAction(Guid tileSetGuid, CancellationToken cancellationToken);

        void PerformTileSetPostAcquisitionAction(Guid tileSetGuid, SemAcquisitionResult acquisitionResult, CancellationToken cancellationToken);

        void PerformTilePreAcquisitionAction(Guid tileSetGuid, int tileColumn, int tileRow, CancellationToken cancellationToken);

        void PerformTilePostAcquisitionAction(Guid tileSetGuid, int tileColumn, int tileRow, SemAcquisitionResult acquisitionResult, CancellationToken cancellationToken);
    }

    public interface IExternalAutoFunction
    {
        AutoFunctionFrequency AutoFunctionFrequency { get; }

        void Execute(Guid tileSetGuid);
    }

    public interface IExternalActionService
    {
        IList<IExternalTileAcquisition> GetExternalTileAcquisitions(Guid tileSetGuid);

        IList<IExternalAcquisitionAction> GetExternalAcquisitionActions(Guid tileSetGuid);
    }

    public interface IExternalAutoFunctionsService
    {
        IList<IExternalAutoFunction> GetExternalAutoFunctions(Guid tileSetGuid);
    }

    public interface IExternalTileSetValidationService
    {
        event EventHandler<Guid> ValidationRequested;
    }

    public interface IExternalDiskSpaceEstimationService
    {
        event EventHandler DiskSpaceEstimationChanged;
    }

    public class SemApi
    {
        public static SemApi Current { get; set; } = new SemApi();

        public IExternalActionService ExternalActionService { get; set; } = new NoExternalServices();
        public IExternalAutoFunctionsService ExternalAutoFunctionsService { get; set; } = new NoExternalServices();
        public IExternalTileSetValidationService ExternalTileSetValidationService { get; set; } = new NoExternalServices();
        public IExternalDiskSpaceEstimationService ExternalDiskSpaceEstimationService { get; set; } = new NoExternalServices();

        // No external plug-ins are registered in the stand-in.
        private sealed class NoExternalServices : IExternalActionService, IExternalAutoFunctionsService,
            IExternalTileSetValidationService, IExternalDiskSpaceEstimationService
        {
            public event EventHandler<Guid> ValidationRequested;
            public event EventHandler DiskSpaceEstimationChanged;

            public IList<IExternalTileAcquisition> GetExternalTileAcquisitions(Guid tileSetGuid)
            {
                return new List<IExternalTileAcquisition>();
            }

            public IList<IExternalAcquisitionAction> GetExternalAcquisitionActions(Guid tileSetGuid)
            {
                return new List<IExternalAcquisitionAction>();
            }

            public IList<IExternalAutoFunction> GetExternalAutoFunctions(Guid tileSetGuid)
            {
                return new List<IExternalAutoFunction>();
            }
        }
    }

    public interface ISemImage
    {
        string ImagePath { get; }

        int ChannelIndex { get; }
    }

    public class SemImage : ISemImage
    {
        public SemImage(string imagePath, int channelIndex)
        {
            ImagePath = imagePath;
            ChannelIndex = channelIndex;
        }

        public string ImagePath { get; }

        public int ChannelIndex { get; }
    }

    public enum AutoFunctionFrequency
    {
        BeforeTileSet,
        AfterTile
    }
}
