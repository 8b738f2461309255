using System;
using System.Collections.Generic;

using Autofunctions;

using Common.Metadata.Quantities;
using Common.Utils;

using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;

using Maps.LoggingService;

using Metadata;

using Plugin.SEM.Autofunctions.SEM_Autofunctions;
using Plugin.SEM.Datastructures;
using Plugin.SEM.Datastructures.AutofunctionSettings;
using Plugin.SEM.Datastructures.DataStructures;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.AutofunctionSettings;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;

using Point = Maps.Plugins.DataTypes.Point;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class AlignEnergyJobParameters : SemTileLayerJobParameters
    {
        public IList<IAutofunctionDefinition> Autofunctions { get; set; }

        public int EnergyIndex { get; set; }

        public Tileset Tileset { get; set; }

        public AlignEnergyJobParameters(Guid tileLayerGuid) : base(tileLayerGuid, DefaultJobPermissions, DefaultJobPermissions)
        {
            this.DisplayName = "Align Energy Job";
        }

        public AlignEnergyJobParameters(Guid tileLayerGuid, AligningType aligningType) : this(tileLayerGuid)
        {
            this.AligningType = aligningType;
            this.CurrentPhysicalPlane = -1;
        }

        public AligningType AligningType { get; private set; }

        public int CurrentPhysicalPlane { get; set; }
    }
}
