// Stand-in for the host SEM plug-in: Plugin.SEM.Autofunctions (the autofunctions factory, position alignment helper and settings)
using System;
using AutoFunctionLibrarySem.Interfaces.Settings;
using Common.SimpleImageProcessing;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.SAL;
using Rendario.Imaging;

namespace Plugin.SEM.Autofunctions
{
    /// <summary>Creates the autofunction named by its class name (AutofunctionsHelper), working on the microscope through its interfaces.</summary>
    public class AutofunctionsFactory
    {
        private readonly ReferenceImageStore referenceImages = new ReferenceImageStore();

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
            var context = new AutofunctionContext
            {
                Microscope = MicroscopeManager,
                AcquisitionManager = AcquisitionManager,
                DataStorage = DataStorage,
                SettingsService = SemSettingsService,
                ReferenceImages = referenceImages,
                ClassName = className,
                Definition = definition,
                EnergyIndex = energyIndex,
                ReferenceEnergyIndex = referenceEnergyIndex,
                TilesetName = tilesetName,
                TileLayerGuid = tileLayerGuid,
                Resolution = tilesetResolution,
                Position = acquisitionPosition,
                ImageShift = imageShift,
                DiagnosticsDirectory = diagnosticsDirectory
            };
            var settings = definition?.Settings;

            switch (className)
            {
                case "Focus":
                case "FocusMaps":
                case "FocusAfterLensAlignment":
                case "FocusAfterLensAlignmentMaps":
                case "FocusAfterStigmator":
                case "FocusAfterStigmatorMaps":
                case "FinalFocus":
                case "FinalFocusMaps":
                    return new FocusAutofunction(context, settings as FocusAutofunctionSettings ?? new FocusAutofunctionSettings());
                case "ContrastBrightness":
                case "FinalContrastBrightness":
                    return new ContrastBrightnessAutofunction(context,
                        settings as ContrastBrightnessAutofunctionSettings ?? new ContrastBrightnessAutofunctionSettings());
                case "Stigmator":
                    return PairSearch(context, settings, ImageMeasures.Sharpness, "sharpness", OpticsPair.Stigmator);
                case "StigmatorCentering":
                case "StigmatorCenteringMaps":
                    return PairSearch(context, settings, ImageMeasures.Sharpness, "sharpness", OpticsPair.StigmatorCenteringX, OpticsPair.StigmatorCenteringY);
                case "LensAlignment":
                    return PairSearch(context, settings, ImageMeasures.Sharpness, "sharpness", OpticsPair.LensAlignment);
                case "SourceTilt":
                case "SourceTiltMaps":
                    return PairSearch(context, settings, ImageMeasures.Mean, "mean intensity", OpticsPair.SourceTilt);
                case "PositionAlignment":
                    return new PositionAlignmentAutofunction(context,
                        settings as IPositionAlignmentSettings ?? new PositionAlignmentSettings(),
                        settings as AutofunctionSettingsBase ?? new AutofunctionSettingsBase());
                default:
                    return new UnknownAutofunction(context);
            }
        }

        /// <summary>Default settings for an autofunction class name, for a host building autofunction definitions.</summary>
        public static ISettings CreateDefaultSettings(string className)
        {
            switch (className)
            {
                case "PositionAlignment":
                    return new PositionAlignmentSettings();
                case "ContrastBrightness":
                case "FinalContrastBrightness":
                    return new ContrastBrightnessAutofunctionSettings();
                case "Stigmator":
                case "StigmatorCentering":
                case "StigmatorCenteringMaps":
                case "LensAlignment":
                case "SourceTilt":
                case "SourceTiltMaps":
                    return new AlignmentSearchSettings();
                default:
                    return className != null && className.Contains("Focus") ? new FocusAutofunctionSettings() : new AutofunctionSettingsBase();
            }
        }

        private static IAutofunction PairSearch(AutofunctionContext context, ISettings settings, Func<AdornedImage, double> measure,
            string measureName, params OpticsPair[] pairs)
        {
            return new PairSearchAutofunction(context, settings as AlignmentSearchSettings ?? new AlignmentSearchSettings(), pairs, measure, measureName);
        }

        /// <summary>A class name the library does not know: fails, so that the job reports it.</summary>
        private class UnknownAutofunction : AutofunctionBase
        {
            public UnknownAutofunction(AutofunctionContext context)
                : base(context, new AutofunctionSettingsBase())
            {
            }

            protected override AutofunctionResult Run()
            {
                Summary = $"unknown autofunction class '{Context.ClassName}'";
                return AutofunctionResult.fail;
            }
        }
    }

    public static class PositionAlignmentHelper
    {
        /// <summary>Largest shift the registration looks for, in percent of the image size.</summary>
        public const int MaxShiftPercent = 25;

        /// <summary>
        /// Registers the testing image against the reference image with the image library: the shift of the testing image's
        /// content relative to the reference (image axes: x right, y down), in pixels and in meters.
        /// </summary>
        public static RegistrationInfo RegisterImages(AdornedImage referenceImage, AdornedImage testingImage, IPositionAlignmentSettings settings)
        {
            return RegistrationX.Register(testingImage, referenceImage, MaxShiftPercent);
        }
    }

    public class PositionAlignmentSettings : IPositionAlignmentSettings, ISettings
    {
        /// <summary>Only the width is used; the height follows the tile set's aspect (512 x 442 is the standard SEM frame).</summary>
        public ScanResolution Resolution { get; set; } = new ScanResolution(512, 442);
        public double DwellTime { get; set; } = 1e-6;
        public int NumberOfFrames { get; set; } = 1;
        public int ImagesToTryRegisterBackwards { get; set; } = 2;
        public bool UseOnlyReferenceEnergyForStabilization { get; set; }
        /// <summary>The energy's image shift found by the last position alignment (the autofunctions job reads it).</summary>
        public BeamShiftXYCorrection InitialCorrection { get; set; } = new BeamShiftXYCorrection(0, 0);
    }
}
