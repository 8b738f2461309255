// Stand-in for the microscope: the stage (position, beam shift, position corrections, sample plane)
using System;
using System.Collections.Generic;
using Plugin.SEM.Interfaces;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Plugin.SEM.Microscope
{
    /// <summary>
    /// The stage: mechanical position x, y, z (meters), rotation and tilts (radians), a position correction (what the
    /// user aligned: corrected = mechanical + correction), the beam shift per beam in the image frame (x right, y up),
    /// a beam position correction added to it, and the sample plane.
    /// </summary>
    public class SemStage : ISemStage
    {
        private readonly SemMicroscopeManager owner;

        internal double X;
        internal double Y;
        internal double Z;
        internal double R;
        internal double AT;
        internal double BT;
        internal readonly double StartX;
        internal readonly double StartY;
        internal readonly double StartZ;
        internal readonly double StartR;
        internal double CorrectionX;
        internal double CorrectionY;
        internal double BeamCorrectionX;
        internal double BeamCorrectionY;
        private bool samplePlaneSet;
        private double sampleTiltDeg;
        private bool useAutoZeroBeamShift;

        internal SemStage(SemMicroscopeManager owner)
        {
            this.owner = owner;
            var data = owner.Data;
            var start = data.StageStart ?? new Maps.Plugins.Data.StageStartData();
            X = StartX = start.X;
            Y = StartY = start.Y;
            Z = StartZ = start.Z;
            R = StartR = start.RotationDeg * Math.PI / 180;
            AT = start.TiltDeg * Math.PI / 180;
            var correction = SemMicroscopeManager.Pair2(data.StagePositionCorrection);
            CorrectionX = correction.X;
            CorrectionY = correction.Y;
            var beamCorrection = SemMicroscopeManager.Pair2(data.BeamPositionCorrection);
            BeamCorrectionX = beamCorrection.X;
            BeamCorrectionY = beamCorrection.Y;
            samplePlaneSet = data.SamplePlaneSet;
            sampleTiltDeg = data.SampleTiltDeg;
            useAutoZeroBeamShift = data.AutoZeroBeamShift;
        }

        /// <summary>The user (or the host) sets or clears the sample plane.</summary>
        public void SetSamplePlane(bool isSet, double tiltDeg)
        {
            lock (owner.Sync)
            {
                samplePlaneSet = isSet;
                sampleTiltDeg = tiltDeg;
            }
            owner.Record(SemMicroscopeManager.Invariant($"stage: sample plane {(isSet ? "set" : "cleared")}, tilt {tiltDeg:0.###} deg"));
            SamplePlaneChanged?.Invoke(this, new SamplePlaneChangedEventArgs(isSet, new Angle(tiltDeg * Math.PI / 180)));
        }

        public Position CurrentStagePosition => GetCurrentStagePosition(SemPositionParameters.Default);

        public Position CurrentMechanicalPosition
        {
            get
            {
                lock (owner.Sync)
                {
                    return new Position(X, Y, Z, R, AT, BT);
                }
            }
        }

        public event EventHandler<StagePositionChangedEventArgs> CurrentMechanicalPositionChanged;

        public bool IsSamplePlaneSet
        {
            get
            {
                lock (owner.Sync)
                {
                    return samplePlaneSet;
                }
            }
        }

        public Angle SamplePlaneTilt
        {
            get
            {
                lock (owner.Sync)
                {
                    return new Angle(sampleTiltDeg * Math.PI / 180);
                }
            }
        }

        public event EventHandler<SamplePlaneChangedEventArgs> SamplePlaneChanged;

        public bool UseAutoZeroBeamShift
        {
            get
            {
                lock (owner.Sync)
                {
                    return useAutoZeroBeamShift;
                }
            }
            set
            {
                lock (owner.Sync)
                {
                    if (useAutoZeroBeamShift == value)
                    {
                        return;
                    }
                    useAutoZeroBeamShift = value;
                }
                owner.Record("stage: auto-zero beam shift " + (value ? "on" : "off"));
            }
        }

        public Position GetCurrentStagePosition(SemPositionParameters parameters)
        {
            bool useCorrection = parameters?.UseCorrection ?? true;
            lock (owner.Sync)
            {
                return useCorrection
                    ? new Position(X + CorrectionX, Y + CorrectionY, Z, R, AT, BT)
                    : new Position(X, Y, Z, R, AT, BT);
            }
        }

        public void MoveTo(Position position, SemPositionParameters parameters)
        {
            bool useCorrection = parameters?.UseCorrection ?? true;
            Position moved;
            var notes = new List<string>();
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                if (position.X.HasValue)
                {
                    X = position.X.Value.Meters - (useCorrection ? CorrectionX : 0);
                }
                if (position.Y.HasValue)
                {
                    Y = position.Y.Value.Meters - (useCorrection ? CorrectionY : 0);
                }
                if (position.Z.HasValue)
                {
                    Z = position.Z.Value.Meters;
                    notes.Add(SemMicroscopeManager.Invariant($"z={Z * 1e3:0.00000} mm"));
                }
                if (position.R.HasValue)
                {
                    R = position.R.Value.Radians;
                    notes.Add(SemMicroscopeManager.Invariant($"r={R * 180 / Math.PI:0.###} deg"));
                }
                if (position.AT.HasValue)
                {
                    AT = position.AT.Value.Radians;
                    notes.Add(SemMicroscopeManager.Invariant($"tilt={AT * 180 / Math.PI:0.###} deg"));
                }
                if (position.BT.HasValue)
                {
                    BT = position.BT.Value.Radians;
                }
                moved = new Position(X, Y, Z, R, AT, BT);
            }
            owner.Record(SemMicroscopeManager.Invariant($"stage: move to x={SemMicroscopeManager.Um(moved.X.Value.Meters)} y={SemMicroscopeManager.Um(moved.Y.Value.Meters)} um")
                + (notes.Count > 0 ? " " + string.Join(" ", notes) : "")
                + (useCorrection ? " (with correction)" : " (no correction)")
                + (parameters?.Beam != null ? $" for {SemMicroscopeManager.Name(parameters.Beam.Value)}" : ""));

            bool zeroed = false;
            lock (owner.Sync)
            {
                if (useAutoZeroBeamShift)
                {
                    foreach (var beam in owner.Beams.Values)
                    {
                        zeroed |= beam.ShiftX != 0 || beam.ShiftY != 0;
                        beam.ShiftX = 0;
                        beam.ShiftY = 0;
                    }
                }
            }
            if (zeroed)
            {
                owner.Record("stage: beam shift zeroed after the move (auto-zero beam shift is on)");
            }
            CurrentMechanicalPositionChanged?.Invoke(this, new StagePositionChangedEventArgs(moved));
        }

        public void EnsureSightPosition(BeamType beamType)
        {
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                if (owner.CurrentBeam == beamType)
                {
                    return;
                }
                owner.CurrentBeam = beamType;
            }
            owner.Record($"stage: sight position of the {SemMicroscopeManager.Name(beamType)} beam");
        }

        public Pair<double> GetBeamShift(BeamType beamType)
        {
            lock (owner.Sync)
            {
                var beam = owner.Beam(beamType);
                return new Pair<double>(beam.ShiftX, beam.ShiftY);
            }
        }

        public void SetBeamShift(BeamType beamType, Pair<double> beamShift)
        {
            if (beamShift == null)
            {
                return;
            }
            double limit = owner.Data.BeamShiftLimit;
            double x = Math.Max(-limit, Math.Min(limit, beamShift.X));
            double y = Math.Max(-limit, Math.Min(limit, beamShift.Y));
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                var beam = owner.Beam(beamType);
                if (beam.ShiftX == x && beam.ShiftY == y)
                {
                    return;
                }
                beam.ShiftX = x;
                beam.ShiftY = y;
            }
            owner.Record(SemMicroscopeManager.Invariant($"beam shift: {SemMicroscopeManager.Name(beamType)} [{x * 1e9:0.0}; {y * 1e9:0.0}] nm")
                + (x != beamShift.X || y != beamShift.Y ? " (cut to the limits)" : ""));
        }

        public ValueRange GetBeamShiftLimits(BeamType beamType)
        {
            return new ValueRange(-owner.Data.BeamShiftLimit, owner.Data.BeamShiftLimit);
        }

        public void ClearBeamPositionCorrection()
        {
            lock (owner.Sync)
            {
                BeamCorrectionX = 0;
                BeamCorrectionY = 0;
            }
            owner.Record("stage: beam position correction cleared");
        }

        public void ClearMechanicalPositionCorrection()
        {
            lock (owner.Sync)
            {
                CorrectionX = 0;
                CorrectionY = 0;
            }
            owner.Record("stage: mechanical position correction cleared");
        }

        public void ClearUIPositionCorrections()
        {
            lock (owner.Sync)
            {
                CorrectionX = 0;
                CorrectionY = 0;
                BeamCorrectionX = 0;
                BeamCorrectionY = 0;
            }
            owner.Record("stage: position corrections cleared");
        }
    }
}
