// Stand-in for the microscope: imaging (detectors, grabbing computed images), scanning modes and resolutions
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Scanning;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;

namespace Plugin.SEM.Microscope
{
    /// <summary>What the microscope knew when it computed an image. Lengths in meters.</summary>
    public class GrabMetadata : MetadataQuantified
    {
        public BeamType BeamType { get; set; }
        public int QuadIndex { get; set; }
        public string Detector { get; set; }
        public double Hfw { get; set; }
        public double HighVoltage { get; set; }
        public double WorkingDistance { get; set; }
        public double ScanRotationDeg { get; set; }
        public double StageX { get; set; }
        public double StageY { get; set; }
        public double StageZ { get; set; }
        public double BeamShiftX { get; set; }
        public double BeamShiftY { get; set; }
        public double DwellTime { get; set; }
        public int NumberOfFrames { get; set; }
        /// <summary>Cuts the microtome had made when the image was taken.</summary>
        public int CutIndex { get; set; }
    }

    public class SemImaging : ISemImaging
    {
        private readonly SemMicroscopeManager owner;

        internal SemImaging(SemMicroscopeManager owner)
        {
            this.owner = owner;
        }

        public void CreateSettings(AqSetting acqSetting, BeamType beamType, int pmtIndex, out AqSetting outAqSettings, out ImageGrabSettings outGrabSettings)
        {
            var aq = acqSetting?.MakeCopy() ?? new AqSetting();
            aq.FillMissingParametersSmartly();
            var frames = aq.NumberOfFrames;
            int frameCount = frames.Length == 0 ? 1 : frames[Math.Max(0, Math.Min(frames.Length - 1, pmtIndex))];
            var reduced = aq.ReducedArea;
            outAqSettings = aq;
            outGrabSettings = new ImageGrabSettings
            {
                ScanResolution = new ScanResolution(aq.Resolution.X, aq.Resolution.Y),
                ColorDepth = aq.BitDepth,
                DwellTime = new Time(aq.DwellTime),
                NumberOfFrames = Math.Max(1, frameCount),
                ReducedAreaRegion = reduced.HasValue && !reduced.Value.IsEmpty
                    ? new RectangleF((float)reduced.Value.X, (float)reduced.Value.Y, (float)reduced.Value.Width, (float)reduced.Value.Height)
                    : RectangleF.Empty,
            };
        }

        public void SetBasicSettingsOfTilesetToMicroscope(OtherSettings otherSettings, int quadIndex)
        {
            if (otherSettings == null)
            {
                return;
            }
            var beamType = otherSettings.BeamType;
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                owner.Beam(beamType).BeamCurrent = otherSettings.BeamCurrent ?? owner.Beam(beamType).BeamCurrent;
            }
            owner.Record(SemMicroscopeManager.Invariant($"imaging: tile set settings for {SemMicroscopeManager.Name(beamType)} quad {quadIndex}")
                + (otherSettings.BeamCurrent.HasValue ? SemMicroscopeManager.Invariant($", beam current {otherSettings.BeamCurrent.Value * 1e9:0.###} nA") : "")
                + (otherSettings.OpticalUsecase.HasValue ? $", optical use case {otherSettings.OpticalUsecase.Value}" : ""));
            foreach (var quad in otherSettings.Quads ?? Enumerable.Empty<Quad>())
            {
                if (quad?.Detector != null)
                {
                    SetDetector(beamType, quad.Index, quad.Detector);
                }
            }
        }

        public void SetDetector(BeamType beamType, int quadIndex, DetectorType? detector)
        {
            SetDetector(beamType, quadIndex, detector?.ToString());
        }

        public void SetDetector(BeamType beamType, int quadIndex, string detector)
        {
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                var quad = owner.Quad(beamType, quadIndex);
                if (quad.Detector == detector)
                {
                    return;
                }
                quad.Detector = detector;
            }
            owner.Record($"imaging: {SemMicroscopeManager.Name(beamType)} quad {quadIndex} detector {detector ?? "none"}");
        }

        public void AttachDetector(BeamType beamType, DetectorType detector, int quadIndex)
        {
            SetDetector(beamType, quadIndex, detector.ToString());
        }

        public bool ProperStateForNavCam()
        {
            lock (owner.Sync)
            {
                return !owner.Data.NavCamExternal || owner.VacuumState == VacuumChamberState.Vented;
            }
        }

        public AdornedImage GrabImage(BeamType beamType, AqSetting settings, int energyIndex, int quadIndex, double? scanRotationDeg = null)
        {
            return GrabWithAqSetting("grab", beamType, settings, energyIndex, quadIndex, scanRotationDeg);
        }

        public AdornedImage GrabImage(BeamType beamType, ImageGrabSettings settings, int quadIndex)
        {
            return Grabber.Grab(owner, beamType, quadIndex, settings, "grab");
        }

        public AdornedImage GrabImageAdvanced(BeamType beamType, AqSetting settings, int energyIndex, int quadIndex, double? scanRotationDeg = null)
        {
            return GrabWithAqSetting("grab (advanced)", beamType, settings, energyIndex, quadIndex, scanRotationDeg);
        }

        public void OnImageSaved(string imagePath)
        {
            owner.Record("imaging: image saved " + imagePath);
        }

        public bool IsAcquiring(BeamType beamType)
        {
            lock (owner.Sync)
            {
                return owner.Beam(beamType).Acquiring;
            }
        }

        public void StartAcquiring(BeamType beamType, int? quadIndex = null)
        {
            SetAcquiring(beamType, quadIndex, true);
        }

        public void StopAcquiring(BeamType beamType, int? quadIndex = null)
        {
            SetAcquiring(beamType, quadIndex, false);
        }

        private void SetAcquiring(BeamType beamType, int? quadIndex, bool acquiring)
        {
            lock (owner.Sync)
            {
                var beam = owner.Beam(beamType);
                if (beam.Acquiring == acquiring)
                {
                    return;
                }
                beam.Acquiring = acquiring;
            }
            owner.Record($"imaging: {SemMicroscopeManager.Name(beamType)} live acquisition {(acquiring ? "started" : "stopped")}" + (quadIndex.HasValue ? $" (quad {quadIndex})" : ""));
        }

        private AdornedImage GrabWithAqSetting(string what, BeamType beamType, AqSetting settings, int energyIndex, int quadIndex, double? scanRotationDeg)
        {
            if (scanRotationDeg.HasValue)
            {
                owner.SetScanRotationDeg(beamType, scanRotationDeg.Value);
            }
            CreateSettings(settings, beamType, energyIndex, out var aq, out var grabSettings);
            if (aq.HFV > 0)
            {
                owner.SetHfw(beamType, aq.HFV, false);
            }
            return Grabber.Grab(owner, beamType, quadIndex, grabSettings, what + $" (energy {energyIndex})");
        }
    }

    public class SemAcquisition : ISemAcquisition
    {
        private readonly SemMicroscopeManager owner;

        internal SemAcquisition(SemMicroscopeManager owner)
        {
            this.owner = owner;
        }

        public IEnumerable<ScanResolution> GetAvailableResolutions(BeamType beamType, bool refresh)
        {
            return owner.ResolutionsOf(beamType);
        }

        public ScanMode GetScanningMode(BeamType beamType)
        {
            lock (owner.Sync)
            {
                return owner.Beam(beamType).ScanMode;
            }
        }

        public void SetScanningMode(BeamType beamType, ScanMode scanMode)
        {
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                var beam = owner.Beam(beamType);
                if (beam.ScanMode == scanMode)
                {
                    return;
                }
                beam.ScanMode = scanMode;
            }
            owner.Record($"scanning: {SemMicroscopeManager.Name(beamType)} mode {scanMode}");
        }
    }

    /// <summary>Takes the state for one grab under the microscope's lock, then computes the image from the sample.</summary>
    internal static class Grabber
    {
        public static AdornedImage Grab(SemMicroscopeManager owner, BeamType beamType, int quadIndex, ImageGrabSettings settings, string what)
        {
            var data = owner.Data;
            var stage = (SemStage)owner.Stage;
            var slicer = (MicrotomeSlicer)owner.Slicer;
            var view = new GrabView();
            var metadata = new GrabMetadata { BeamType = beamType, QuadIndex = quadIndex };
            double defocus;
            bool debris;
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                bool navCam = beamType == BeamType.IR;
                if (navCam && data.NavCamExternal && owner.VacuumState != VacuumChamberState.Vented)
                {
                    throw new InvalidOperationException("External NavCam is not accessible while under vacuum.");
                }

                var beam = owner.Beam(beamType);
                var quad = owner.Quad(beamType, quadIndex);
                int width = settings?.ScanResolution.Width ?? 0;
                int height = settings?.ScanResolution.Height ?? 0;
                if (width <= 0 || height <= 0)
                {
                    width = beam.Resolution.Width;
                    height = beam.Resolution.Height;
                }
                double p = beam.Hfw / width;

                // Reduced area: fractions of the full frame (or pixels when larger than 1).
                int w = width, h = height;
                double offsetI = 0, offsetJ = 0;
                var area = settings?.ReducedAreaRegion ?? RectangleF.Empty;
                if (area.Width > 0 && area.Height > 0)
                {
                    bool fractions = area.Right <= 1.0001f && area.Bottom <= 1.0001f;
                    double ax = fractions ? area.X * width : area.X;
                    double ay = fractions ? area.Y * height : area.Y;
                    double aw = fractions ? area.Width * width : area.Width;
                    double ah = fractions ? area.Height * height : area.Height;
                    w = Math.Max(1, (int)Math.Round(aw));
                    h = Math.Max(1, (int)Math.Round(ah));
                    offsetI = ax + aw / 2 - width / 2.0;
                    offsetJ = ay + ah / 2 - height / 2.0;
                }

                double thetaDeg = beam.ScanRotationDeg + (navCam ? 0 : owner.ActiveCalibrationOffsetDeg);
                double theta = thetaDeg * Math.PI / 180;

                // Beam shift in the image frame (x right, y up), with its correction and the shift the high voltage brings.
                double u = 0, v = 0;
                if (!navCam)
                {
                    var perKv = SemMicroscopeManager.Pair2(data.ImageShiftPerKilovolt);
                    double kv = (beam.HighVoltage - beam.StartHighVoltage) / 1000;
                    u = beam.ShiftX + stage.BeamCorrectionX + perKv.X * kv;
                    v = beam.ShiftY + stage.BeamCorrectionY + perKv.Y * kv;
                }
                u += offsetI * p;
                v -= offsetJ * p;
                double cx = stage.X + Math.Cos(theta) * u - Math.Sin(theta) * v;
                double cy = stage.Y + Math.Sin(theta) * u + Math.Cos(theta) * v;

                // Into the sample's frame: the stage rotation turns the sample, the cuts made move it by the drift.
                int cuts = slicer.CutCount;
                var drift = SemMicroscopeManager.Pair2(data.DriftPerCut);
                double delta = stage.R - stage.StartR;
                view.CenterX = Math.Cos(delta) * cx + Math.Sin(delta) * cy - drift.X * cuts;
                view.CenterY = -Math.Sin(delta) * cx + Math.Cos(delta) * cy - drift.Y * cuts;
                view.AngleRad = theta - delta;
                view.Width = w;
                view.Height = h;
                view.PixelSize = p;

                // Focus: the surface is sharp at the in-focus distance (less when the stage is raised).
                var slope = SemMicroscopeManager.Pair2(data.FocusSlope);
                double inFocus = data.InFocusWorkingDistance + slope.X * (cx - stage.StartX) + slope.Y * (cy - stage.StartY) - (stage.Z - stage.StartZ);
                defocus = navCam ? 0 : beam.WorkingDistance - inFocus;
                view.BlurSigmaPixels = Math.Abs(defocus) * data.ConvergenceAngle / p;

                view.Phase = data.ChangePerCut * cuts + (navCam ? 0 : data.ChangePerKilovolt * beam.HighVoltage / 1000);
                view.Contrast = navCam ? 0.5 : quad.Contrast;
                view.Brightness = navCam ? 0.5 : quad.Brightness;
                view.Signal = beam.On;
                double dwell = settings?.DwellTime?.Value ?? 1e-6;
                int frames = Math.Max(1, settings?.NumberOfFrames ?? 1);
                view.NoiseSigma = navCam ? data.Noise : data.Noise / Math.Sqrt(frames * Math.Max(dwell, 1e-9) / 1e-6);
                owner.GrabCount++;
                view.NoiseSeed = data.SampleSeed * 1000003 + owner.GrabCount;

                debris = slicer.DebrisPresent;
                if (debris)
                {
                    var place = data.DebrisPosition != null && data.DebrisPosition.Length >= 2
                        ? SemMicroscopeManager.Pair2(data.DebrisPosition)
                        : new Pair<double>(stage.StartX, stage.StartY);
                    view.Debris = true;
                    view.DebrisX = place.X;
                    view.DebrisY = place.Y;
                    view.DebrisRadius = data.DebrisSize / 2;
                }

                metadata.Detector = quad.Detector;
                metadata.PixelSizeX = p;
                metadata.PixelSizeY = p;
                metadata.Hfw = beam.Hfw;
                metadata.HighVoltage = beam.HighVoltage;
                metadata.WorkingDistance = beam.WorkingDistance;
                metadata.ScanRotationDeg = thetaDeg;
                metadata.StageX = stage.X;
                metadata.StageY = stage.Y;
                metadata.StageZ = stage.Z;
                metadata.BeamShiftX = beam.ShiftX;
                metadata.BeamShiftY = beam.ShiftY;
                metadata.DwellTime = dwell;
                metadata.NumberOfFrames = frames;
                metadata.CutIndex = cuts;
            }

            var pixels = owner.Sample.Render(view);
            owner.Record(SemMicroscopeManager.Invariant(
                $"imaging: {what} {SemMicroscopeManager.Name(beamType)} quad {quadIndex} {view.Width}x{view.Height}, HFW {SemMicroscopeManager.Um(metadata.Hfw)} um, at x={SemMicroscopeManager.Um(metadata.StageX)} y={SemMicroscopeManager.Um(metadata.StageY)} um")
                + (beamType == BeamType.IR ? "" : SemMicroscopeManager.Invariant(
                    $", shift [{metadata.BeamShiftX * 1e9:0.0}; {metadata.BeamShiftY * 1e9:0.0}] nm, HV {metadata.HighVoltage / 1000:0.###} kV, WD {metadata.WorkingDistance * 1e3:0.00000} mm (defocus {defocus * 1e6:0.00} um)"))
                + $", cut {metadata.CutIndex}" + (debris ? ", debris on the block face" : "") + (view.Signal ? "" : ", beam off"));
            return new AdornedImage(new RawImage(view.Width, view.Height, pixels), metadata);
        }
    }
}
