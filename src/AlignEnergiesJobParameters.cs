/*
 * Holds the settings for an energy-alignment job on one tileset. The layer Guid comes from that
 * tileset, and both permission arguments use DefaultJobPermissions.
 */
using System.Collections.Generic;


using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;

using Maps.LoggingService;


using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class AlignEnergiesJobParameters : SemTileLayerJobParameters
    {
        public AlignEnergiesJobParameters(AligningType aligningType, Tileset tileset) : base(tileset.Guid, DefaultJobPermissions, DefaultJobPermissions)
        {
            this.DisplayName = "Align Energies Job";
            this.AligningType = aligningType;
            // -1 is only the starting value. Another plane index can be assigned through the
            // public setter.
            this.CurrentPhysicalPlane = -1;
            // Tileset is get-only, so the tileset passed here stays fixed for the life of the
            // parameters.
            Tileset = tileset;
        }

        public AligningType AligningType { get; private set; }

        public IList<IAutofunctionDefinition> Autofunctions { get; set; }

        public int CurrentPhysicalPlane { get; set; }

        public Tileset Tileset { get; }
    }
}
