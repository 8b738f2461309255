// Stand-in for the microscope: the SEM plug-in's microscope manager (beams, optics, connection) holding the microscope's state
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Maps.Plugins.Data;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Scanning;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;

namespace Plugin.SEM.Microscope
{
    /// <summary>
    /// The microscope: plain state taken from the project file's microscope section, changed only by the calls it
    /// receives. Every call that changes something is recorded (<see cref="Records"/>, <see cref="Recorded"/>).
    /// Images are computed from the state over one synthetic sample.
    /// </summary>
    public class SemMicroscopeManager : Recorder, ISemMicroscopeManager
    {
        internal readonly object Sync = new object();

        internal readonly MicroscopeData Data;
        internal readonly SyntheticSample Sample;
        internal readonly Dictionary<BeamType, BeamState> Beams = new Dictionary<BeamType, BeamState>();
        private readonly Dictionary<long, QuadState> quads = new Dictionary<long, QuadState>();

        private bool isConnected;
        private BeamType currentBeamType = BeamType.Electron;
        private int activeCalibrationScopes;

        public SemMicroscopeManager(ProjectFile project)
            : this(project?.Microscope)
        {
        }

        public SemMicroscopeManager(MicroscopeData data)
        {
            Data = data ?? new MicroscopeData();
            isConnected = Data.Connected;
            VacuumState = Data.VacuumPumped ? VacuumChamberState.Pumped : VacuumChamberState.Vented;
            var center = Pair2(Data.SampleCenter);
            Sample = new SyntheticSample(Data.SampleSeed, center.X, center.Y, Data.SampleRadius);

            foreach (BeamType beamType in new[] { BeamType.Electron, BeamType.Ion, BeamType.IR })
            {
                var beam = new BeamState
                {
                    On = beamType == BeamType.IR || (Data.BeamOn && Data.VacuumPumped),
                    HighVoltage = beamType == BeamType.Electron ? Data.HighVoltage : beamType == BeamType.Ion ? 30000 : 0,
                    Hfw = beamType == BeamType.IR ? Data.NavCamHfw : Data.Hfw,
                    WorkingDistance = Data.WorkingDistance,
                    ScanRotationDeg = beamType == BeamType.IR ? 0 : Data.ScanRotationDeg,
                };
                beam.StartHighVoltage = beam.HighVoltage;
                var resolutions = ResolutionsOf(beamType);
                beam.Resolution = resolutions.Count > 0 ? resolutions[Math.Min(2, resolutions.Count - 1)] : new ScanResolution(1024, 884);
                Beams[beamType] = beam;
            }

            Stage = new SemStage(this);
            Imaging = new SemImaging(this);
            Acquisition = new SemAcquisition(this);
            Slicer = new MicrotomeSlicer(this);
            VacuumChamber = new SemVacuumChamber(this);
            SalMicroscope = new SalMicroscope(this);
        }

        // ----- What the example reads -----

        /// <summary>Number of images computed so far.</summary>
        public int GrabCount { get; internal set; }

        // ----- Changes the example (the host) can make, as the user or the hardware would -----

        public void SetConnected(bool connected)
        {
            lock (Sync)
            {
                if (isConnected == connected)
                {
                    return;
                }
                isConnected = connected;
            }
            Record("microscope: " + (connected ? "connected" : "disconnected"));
            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
            ((MicrotomeSlicer)Slicer).OnConnectionChanged();
        }

        // ----- ISemMicroscopeManager -----

        public ISemStage Stage { get; }
        public ISemImaging Imaging { get; }
        public ISemAcquisition Acquisition { get; }
        public ISlicer Slicer { get; }
        public ISemVacuumChamber VacuumChamber { get; }
        public ISalMicroscope SalMicroscope { get; }

        public bool IsConnected
        {
            get
            {
                lock (Sync)
                {
                    return isConnected;
                }
            }
        }

        public event EventHandler IsConnectedChanged;

        public BeamType CurrentBeamType
        {
            get
            {
                lock (Sync)
                {
                    return currentBeamType;
                }
            }
        }

        public bool InfraredBeamAvailable => Data.InfraredAvailable;

        public double Hfw => GetHfw(CurrentBeamType);

        public double ScanRotationAngle => GetScanRotationDeg(CurrentBeamType);

        public IDisposable CurrentScanRotationCalibrationOffset
        {
            get
            {
                lock (Sync)
                {
                    activeCalibrationScopes++;
                }
                Record(Invariant($"scan rotation: calibration offset {Data.ScanRotationCalibrationOffsetDeg:0.###} deg applied"));
                return new CalibrationScope(this);
            }
        }

        public bool IsBeamOn(BeamType beamType)
        {
            lock (Sync)
            {
                return Beam(beamType).On;
            }
        }

        public void TurnBeam(BeamType beamType, bool on)
        {
            lock (Sync)
            {
                EnsureConnected();
                var beam = Beam(beamType);
                if (on && beamType != BeamType.IR && VacuumState != VacuumChamberState.Pumped)
                {
                    throw new InvalidOperationException($"The {Name(beamType)} beam cannot be turned on: the chamber is not pumped.");
                }
                if (beam.On == on)
                {
                    return;
                }
                beam.On = on;
            }
            Record($"beam: {Name(beamType)} turned {(on ? "on" : "off")}");
        }

        public double GetBeamHighVoltage(BeamType beamType)
        {
            lock (Sync)
            {
                return Beam(beamType).HighVoltage;
            }
        }

        public void SetBeamHighVoltage(BeamType beamType, double highVoltage)
        {
            double old;
            lock (Sync)
            {
                EnsureConnected();
                var beam = Beam(beamType);
                old = beam.HighVoltage;
                if (old == highVoltage)
                {
                    return;
                }
                beam.HighVoltage = highVoltage;
            }
            Record(Invariant($"high voltage: {Name(beamType)} {old / 1000:0.###} -> {highVoltage / 1000:0.###} kV"));
        }

        public double GetHfw(BeamType beamType)
        {
            lock (Sync)
            {
                return Beam(beamType).Hfw;
            }
        }

        public void SetHfw(BeamType beamType, Length hfw, bool restoreReducedArea = true)
        {
            SetHfw(beamType, hfw.Meters, restoreReducedArea);
        }

        public void SetHfw(BeamType beamType, double hfw, bool restoreReducedArea = true)
        {
            double old, set;
            lock (Sync)
            {
                EnsureConnected();
                var limits = GetHfwLimits(beamType);
                set = Math.Max(limits.Min, Math.Min(limits.Max, hfw));
                var beam = Beam(beamType);
                old = beam.Hfw;
                if (old == set)
                {
                    return;
                }
                beam.Hfw = set;
            }
            Record(Invariant($"HFW: {Name(beamType)} {Um(old)} -> {Um(set)} um") + (set != hfw ? Invariant($" (asked {Um(hfw)} um, outside the limits)") : ""));
        }

        public ValueRange GetHfwLimits(BeamType beamType)
        {
            return beamType == BeamType.IR
                ? new ValueRange(Data.NavCamHfw, Data.NavCamHfw)
                : new ValueRange(Data.HfwMin, Data.HfwMax);
        }

        public double GetHfwCorrectionMultiplier(BeamType beamType)
        {
            return beamType == BeamType.IR ? 1.0 : Data.HfwCorrectionMultiplier;
        }

        public double GetWorkingDistance(BeamType beamType)
        {
            lock (Sync)
            {
                return Beam(beamType).WorkingDistance;
            }
        }

        public void SetWorkingDistance(BeamType beamType, Length workingDistance, bool waitForCompletion)
        {
            double old;
            lock (Sync)
            {
                EnsureConnected();
                var beam = Beam(beamType);
                old = beam.WorkingDistance;
                if (old == workingDistance.Meters)
                {
                    return;
                }
                beam.WorkingDistance = workingDistance.Meters;
            }
            Record(Invariant($"working distance: {Name(beamType)} {old * 1e3:0.00000} -> {workingDistance.Meters * 1e3:0.00000} mm"));
        }

        public double GetScanRotationDeg(BeamType beamType)
        {
            lock (Sync)
            {
                return Beam(beamType).ScanRotationDeg;
            }
        }

        public void SetScanRotationDeg(BeamType beamType, double scanRotationDeg)
        {
            double old;
            lock (Sync)
            {
                EnsureConnected();
                var beam = Beam(beamType);
                old = beam.ScanRotationDeg;
                if (old == scanRotationDeg)
                {
                    return;
                }
                beam.ScanRotationDeg = scanRotationDeg;
            }
            Record(Invariant($"scan rotation: {Name(beamType)} {old:0.###} -> {scanRotationDeg:0.###} deg"));
        }

        public double GetScanRotationCalibrationOffset(BeamType beamType)
        {
            return beamType == BeamType.IR ? 0 : Data.ScanRotationCalibrationOffsetDeg;
        }

        public AbsoluteOpticalSettings ReadOpticalSettings(BeamType beamType, int quadIndex)
        {
            lock (Sync)
            {
                var beam = Beam(beamType);
                var quad = Quad(beamType, quadIndex);
                return new AbsoluteOpticalSettings
                {
                    WD = beam.WorkingDistance,
                    Contrast = quad.Contrast,
                    Brightness = quad.Brightness,
                    Stigmator = beam.Stigmator.Clone(),
                    StigmatorCenteringX = beam.StigmatorCenteringX.Clone(),
                    StigmatorCenteringY = beam.StigmatorCenteringY.Clone(),
                    LensAlign = beam.LensAlignment.Clone(),
                    SourceTilt = beam.SourceTilt.Clone(),
                    ImageShift = new BeamShiftXYCorrection(beam.ShiftX, beam.ShiftY),
                };
            }
        }

        public void ApplyOpticalSettings(OpticalSettings opticalSettings, BeamType beamType, int quadIndex)
        {
            if (opticalSettings == null)
            {
                return;
            }
            if (opticalSettings.WD.HasValue)
            {
                SetWorkingDistance(beamType, new Length(opticalSettings.WD.Value), true);
            }
            var changes = new List<string>();
            lock (Sync)
            {
                EnsureConnected();
                var beam = Beam(beamType);
                var quad = Quad(beamType, quadIndex);
                if (opticalSettings.Contrast.HasValue && opticalSettings.Contrast.Value != quad.Contrast)
                {
                    changes.Add(Invariant($"contrast {quad.Contrast:0.####} -> {opticalSettings.Contrast.Value:0.####}"));
                    quad.Contrast = opticalSettings.Contrast.Value;
                }
                if (opticalSettings.Brightness.HasValue && opticalSettings.Brightness.Value != quad.Brightness)
                {
                    changes.Add(Invariant($"brightness {quad.Brightness:0.####} -> {opticalSettings.Brightness.Value:0.####}"));
                    quad.Brightness = opticalSettings.Brightness.Value;
                }
                beam.Stigmator = SetPair("stigmator", beam.Stigmator, opticalSettings.Stigmator, changes);
                beam.StigmatorCenteringX = SetPair("stigmator centering X", beam.StigmatorCenteringX, opticalSettings.StigmatorCenteringX, changes);
                beam.StigmatorCenteringY = SetPair("stigmator centering Y", beam.StigmatorCenteringY, opticalSettings.StigmatorCenteringY, changes);
                beam.LensAlignment = SetPair("lens alignment", beam.LensAlignment, opticalSettings.LensAlign, changes);
                beam.SourceTilt = SetPair("source tilt", beam.SourceTilt, opticalSettings.SourceTilt, changes);
            }
            if (changes.Count > 0)
            {
                Record($"optics: {Name(beamType)} quad {quadIndex}: " + string.Join(", ", changes));
            }
        }

        // ----- Shared by the parts -----

        internal VacuumChamberState VacuumState { get; set; }

        internal BeamType CurrentBeam
        {
            get => currentBeamType;
            set => currentBeamType = value;
        }

        internal double ActiveCalibrationOffsetDeg => activeCalibrationScopes > 0 ? Data.ScanRotationCalibrationOffsetDeg : 0;

        internal BeamState Beam(BeamType beamType)
        {
            return Beams[beamType];
        }

        internal QuadState Quad(BeamType beamType, int quadIndex)
        {
            long key = ((long)beamType << 32) | (uint)quadIndex;
            if (!quads.TryGetValue(key, out var quad))
            {
                quad = new QuadState { Contrast = Data.Contrast, Brightness = Data.Brightness };
                quads[key] = quad;
            }
            return quad;
        }

        internal void EnsureConnected()
        {
            if (!isConnected)
            {
                throw new InvalidOperationException("The microscope is not connected.");
            }
        }

        internal IList<ScanResolution> ResolutionsOf(BeamType beamType)
        {
            var listed = Data.Resolutions?.FirstOrDefault(entry => string.Equals(entry.Key, Name(beamType), StringComparison.OrdinalIgnoreCase)).Value;
            if (listed != null)
            {
                return listed.Where(r => r != null && r.Length >= 2).Select(r => new ScanResolution(r[0], r[1])).ToList();
            }
            if (beamType == BeamType.IR)
            {
                return new List<ScanResolution> { new ScanResolution(640, 480), new ScanResolution(1280, 960) };
            }
            return new List<ScanResolution>
            {
                new ScanResolution(512, 442), new ScanResolution(768, 512), new ScanResolution(1024, 884),
                new ScanResolution(1536, 1024), new ScanResolution(2048, 1768), new ScanResolution(3072, 2048),
                new ScanResolution(4096, 3536), new ScanResolution(6144, 4096),
            };
        }

        internal static Pair<double> Pair2(double[] values)
        {
            return values != null && values.Length >= 2 ? new Pair<double>(values[0], values[1]) : new Pair<double>(0, 0);
        }

        /// <summary>Name of a beam type (the enumeration has two names for the electron beam).</summary>
        internal static string Name(BeamType beamType)
        {
            switch (beamType)
            {
                case BeamType.Electron:
                    return "Electron";
                case BeamType.Ion:
                    return "Ion";
                case BeamType.IR:
                    return "IR";
                default:
                    return beamType.ToString();
            }
        }

        internal static string Invariant(FormattableString text)
        {
            return text.ToString(CultureInfo.InvariantCulture);
        }

        internal static string Um(double meters)
        {
            return (meters * 1e6).ToString("0.000", CultureInfo.InvariantCulture);
        }

        private static Pair<double> SetPair(string name, Pair<double> current, Pair<double> asked, List<string> changes)
        {
            if (asked == null || asked.Equals(current))
            {
                return current;
            }
            changes.Add(Invariant($"{name} [{current.X:0.#####}; {current.Y:0.#####}] -> [{asked.X:0.#####}; {asked.Y:0.#####}]"));
            return asked.Clone();
        }

        private sealed class CalibrationScope : IDisposable
        {
            private SemMicroscopeManager owner;

            public CalibrationScope(SemMicroscopeManager owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                var manager = owner;
                owner = null;
                if (manager == null)
                {
                    return;
                }
                lock (manager.Sync)
                {
                    manager.activeCalibrationScopes--;
                }
                manager.Record("scan rotation: calibration offset removed");
            }
        }
    }

    /// <summary>The state of one beam (electron, ion, or the infrared navigation camera).</summary>
    internal sealed class BeamState
    {
        public bool On;
        public double HighVoltage;
        public double StartHighVoltage;
        public double Hfw;
        public double WorkingDistance;
        public double ScanRotationDeg;
        public double ShiftX;
        public double ShiftY;
        public double? BeamCurrent;
        public ScanResolution Resolution;
        public ScanMode ScanMode = ScanMode.FrameScanning;
        public bool Acquiring;
        public Pair<double> Stigmator = new Pair<double>(0, 0);
        public Pair<double> StigmatorCenteringX = new Pair<double>(0, 0);
        public Pair<double> StigmatorCenteringY = new Pair<double>(0, 0);
        public Pair<double> LensAlignment = new Pair<double>(0, 0);
        public Pair<double> SourceTilt = new Pair<double>(0, 0);
    }

    /// <summary>The state of one detector channel (quad) of a beam.</summary>
    internal sealed class QuadState
    {
        public double Contrast;
        public double Brightness;
        public string Detector;
    }
}
