// Stand-in for the microscope: the microtome (knife and feed, cuts, debris) and the vacuum chamber
using System;
using System.Linq;
using Plugin.SEM.Interfaces;
using Rendario.Common.Metadata;

namespace Plugin.SEM.Microscope
{
    /// <summary>
    /// The microtome. The feed raises the sample block; the knife moves across it. A knife move that passes the
    /// block (the knife position <c>KnifeSamplePosition</c>) while the feed is above the height of the last cut
    /// takes a slice off: a cut is counted and the last cut height becomes the feed position. A pass with the
    /// feed at or below that height cuts nothing but sweeps the block face (debris left by a listed cut is swept
    /// away after <c>DebrisClearingMoves</c> such passes, or by the next cut).
    /// </summary>
    public class MicrotomeSlicer : ISlicer
    {
        private const double FeedTolerance = 0.5e-9;

        private readonly SemMicroscopeManager owner;
        private double feed;
        private double knife;
        private double lastCutFeed;
        private bool ready;
        private string notReadyReason;
        private int clearingMovesLeft;

        internal MicrotomeSlicer(SemMicroscopeManager owner)
        {
            this.owner = owner;
            var data = owner.Data;
            feed = data.FeedStart;
            lastCutFeed = data.FeedStart;
            knife = data.KnifeStart;
            ready = data.SlicerReady;
            notReadyReason = data.SlicerNotReadyReason;
        }

        /// <summary>Cuts made since the microscope was set up.</summary>
        public int CutCount { get; private set; }

        /// <summary>Debris left by a cut lies on the block face.</summary>
        public bool DebrisPresent { get; private set; }

        /// <summary>Height of the feed at the last cut (meters).</summary>
        public double LastCutFeed
        {
            get
            {
                lock (owner.Sync)
                {
                    return lastCutFeed;
                }
            }
        }

        /// <summary>The microtome's controller reports whether it may be used for serial block-face imaging.</summary>
        public void SetReadyForSbfi(bool isReady, string reason = null)
        {
            lock (owner.Sync)
            {
                if (ready == isReady && (reason == null || reason == notReadyReason))
                {
                    return;
                }
                ready = isReady;
                if (reason != null)
                {
                    notReadyReason = reason;
                }
            }
            owner.Record("slicer: " + (isReady ? "ready for SBFI" : "not ready for SBFI: " + notReadyReason));
            ReadyForSBFIChanged?.Invoke(this, isReady);
        }

        public event EventHandler<bool> ReadyForSBFIChanged;

        /// <summary>A ready microtome is ready only while the microscope is connected: its readiness changes with the connection.</summary>
        internal void OnConnectionChanged()
        {
            bool isReady;
            lock (owner.Sync)
            {
                if (!ready)
                {
                    return;
                }
                isReady = owner.IsConnected;
            }
            ReadyForSBFIChanged?.Invoke(this, isReady);
        }

        public bool IsSlicerReadyForSBFI(ref string errorReason)
        {
            lock (owner.Sync)
            {
                if (!owner.IsConnected)
                {
                    errorReason = "The microscope is not connected.";
                    return false;
                }
                if (!ready)
                {
                    errorReason = notReadyReason;
                    return false;
                }
                return true;
            }
        }

        public void GetPosition(out double feed, out double knife)
        {
            lock (owner.Sync)
            {
                feed = this.feed;
                knife = this.knife;
            }
        }

        public void GetKnifePositionLimits(ref double left, ref double right)
        {
            left = owner.Data.KnifeLimitLeft;
            right = owner.Data.KnifeLimitRight;
        }

        public void MoveSlicerFeed(double position)
        {
            double old;
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                old = feed;
                feed = position;
            }
            owner.Record(SemMicroscopeManager.Invariant($"slicer: feed {old * 1e3:0.000000} -> {position * 1e3:0.000000} mm"));
        }

        public void MoveSlicerKnife(double position, double? velocity = null)
        {
            var data = owner.Data;
            if (position < data.KnifeLimitLeft - 1e-12 || position > data.KnifeLimitRight + 1e-12)
            {
                throw new ArgumentOutOfRangeException(nameof(position), SemMicroscopeManager.Invariant(
                    $"Knife position {position * 1e3:0.000} mm is outside the knife limits [{data.KnifeLimitLeft * 1e3:0.000}; {data.KnifeLimitRight * 1e3:0.000}] mm."));
            }

            double from;
            string cut = null;
            string sweep = null;
            lock (owner.Sync)
            {
                owner.EnsureConnected();
                from = knife;
                knife = position;
                double block = data.KnifeSamplePosition;
                bool passes = from != position && from != block && Math.Min(from, position) <= block && Math.Max(from, position) >= block;
                if (passes)
                {
                    if (feed > lastCutFeed + FeedTolerance)
                    {
                        double thickness = feed - lastCutFeed;
                        lastCutFeed = feed;
                        CutCount++;
                        cut = SemMicroscopeManager.Invariant($"slicer: cut {CutCount} made, {thickness * 1e9:0.0} nm thick");
                        if (DebrisPresent)
                        {
                            cut += ", old debris swept away";
                        }
                        DebrisPresent = data.CutsWithDebris != null && data.CutsWithDebris.Contains(CutCount);
                        clearingMovesLeft = Math.Max(1, data.DebrisClearingMoves);
                        if (DebrisPresent)
                        {
                            cut += SemMicroscopeManager.Invariant($"; debris ({data.DebrisSize * 1e6:0.##} um) left on the block face");
                        }
                    }
                    else if (DebrisPresent)
                    {
                        clearingMovesLeft--;
                        if (clearingMovesLeft <= 0)
                        {
                            DebrisPresent = false;
                            sweep = "slicer: debris swept away by the knife";
                        }
                        else
                        {
                            sweep = $"slicer: knife passed over the debris ({clearingMovesLeft} more pass(es) to sweep it away)";
                        }
                    }
                }
            }
            owner.Record(SemMicroscopeManager.Invariant($"slicer: knife {from * 1e3:0.000} -> {position * 1e3:0.000} mm")
                + (velocity.HasValue ? SemMicroscopeManager.Invariant($" at {velocity.Value * 1e3:0.###} mm/s") : ""));
            if (cut != null)
            {
                owner.Record(cut);
            }
            if (sweep != null)
            {
                owner.Record(sweep);
            }
        }

        public void Stop()
        {
            owner.Record("slicer: stop");
        }
    }

    public class SemVacuumChamber : ISemVacuumChamber
    {
        private readonly SemMicroscopeManager owner;

        internal SemVacuumChamber(SemMicroscopeManager owner)
        {
            this.owner = owner;
        }

        public VacuumChamberState State
        {
            get
            {
                lock (owner.Sync)
                {
                    return owner.VacuumState;
                }
            }
        }

        public event EventHandler<ChamberPumpingStateHolder> ChamberPumpingStateChanged;

        /// <summary>The chamber is pumped or vented (by the user or the host); the electron and ion beams go off unless pumped.</summary>
        public void SetState(VacuumChamberState state)
        {
            bool beamsOff = false;
            lock (owner.Sync)
            {
                if (owner.VacuumState == state)
                {
                    return;
                }
                owner.VacuumState = state;
                if (state != VacuumChamberState.Pumped)
                {
                    foreach (var beamType in new[] { BeamType.Electron, BeamType.Ion })
                    {
                        beamsOff |= owner.Beam(beamType).On;
                        owner.Beam(beamType).On = false;
                    }
                }
            }
            owner.Record("vacuum: chamber " + state + (beamsOff ? ", beams off" : ""));
            ChamberPumpingStateChanged?.Invoke(this, new ChamberPumpingStateHolder());
        }
    }
}
