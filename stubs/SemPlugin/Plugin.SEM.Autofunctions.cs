// Stand-in for the host SEM plug-in: Plugin.SEM.Autofunctions
using System;
using Common.SimpleImageProcessing;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.SAL;
using Rendario.Imaging;

namespace Plugin.SEM.Autofunctions
{
    public class AutofunctionsFactory
    {
        public AutofunctionsFactory(ISemMicroscopeManager microscopeManager, IAcquisitionManager acquisitionManager,
            DataStorage dataStorage, IFocalReferencePlaneService focalReferencePlaneService, ISemSettingsService semSettingsService)
        {
            MicroscopeManager = microscopeManager;
            AcquisitionManager = acquisitionManager;
            DataStorage = dataStorage;
            FocalReferencePlaneService = focalReferencePlaneService;
            SemSettingsService = semSettingsService;
        }

        private ISemMicroscopeManager MicroscopeManager { get; }
        private IAcquisitionManager AcquisitionManager { get; }
        private DataStorage DataStorage { get; }
        private IFocalReferencePlaneService FocalReferencePlaneService { get; }
        private ISemSettingsService SemSettingsService { get; }

        public IAutofunction CreateAutofunction(string className, IAutofunctionDefinition definition, int energyIndex,
            int referenceEnergyIndex, string tilesetName, Guid tileLayerGuid, Pair<int> tilesetResolution,
            AcquisitionPosition acquisitionPosition, BeamShiftXYCorrection imageShift, string diagnosticsDirectory)
        {
            // The autofunction implementations are not part of the stand-in.
            return null;
        }
    }

    public static class PositionAlignmentHelper
    {
        public static RegistrationInfo RegisterImages(AdornedImage referenceImage, AdornedImage testingImage, IPositionAlignmentSettings settings)
        {
            // No registration in the stand-in: a default (unsuccessful) result.
            return new RegistrationInfo();
        }
    }

    public class PositionAlignmentSettings : IPositionAlignmentSettings
    {
        public ScanResolution Resolution { get; set; }
        public double DwellTime { get; set; } = 1e-6;
        public int NumberOfFrames { get; set; } = 1;
        public int ImagesToTryRegisterBackwards { get; set; } = 1;
        public bool UseOnlyReferenceEnergyForStabilization { get; set; }
        public BeamShiftXYCorrection InitialCorrection { get; set; } = new BeamShiftXYCorrection(0, 0);
    }
}
