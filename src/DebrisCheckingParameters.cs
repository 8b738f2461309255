/*
 * Plain holder of the inputs for DebrisCheckingJob. CuttingSettings and Tilesets must be set
 * before the job's SetParameters and Execute, which dereference them without checks.
 */
using System.Collections.Generic;

using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Common.Metadata;

// ReSharper disable InconsistentNaming

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class DebrisCheckingParameters : JobParameters
    {
        public DebrisCheckingParameters()
        {
        }

        public CuttingSettings CuttingSettings { get; set; }

        public List<Tileset> Tilesets { get; set; }

        public BeamType BeamType { get; set; }

        public int QuadIndex { get; set; }
    }
}
