/*
 * Holds the settings for an energy-alignment job that works by layer Guid and energy index.
 * Tileset is assigned separately.
 */
using System;
using System.Collections.Generic;



using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;

using Maps.LoggingService;


using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;


namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class AlignEnergyJobParameters : SemTileLayerJobParameters
    {
        public IList<IAutofunctionDefinition> Autofunctions { get; set; }

        public int EnergyIndex { get; set; }

        public Tileset Tileset { get; set; }

        /// <summary>
        /// This constructor leaves AligningType at its enum default and CurrentPhysicalPlane at 0.
        /// The two-argument constructor sets the type and starts the plane at -1.
        /// </summary>
        public AlignEnergyJobParameters(Guid tileLayerGuid) : base(tileLayerGuid, DefaultJobPermissions, DefaultJobPermissions)
        {
            this.DisplayName = "Align Energy Job";
        }

        public AlignEnergyJobParameters(Guid tileLayerGuid, AligningType aligningType) : this(tileLayerGuid)
        {
            this.AligningType = aligningType;
            this.CurrentPhysicalPlane = -1;
        }

        /// <summary>
        /// The setter is private, so AligningType can only come from the second constructor.
        /// </summary>
        public AligningType AligningType { get; private set; }

        public int CurrentPhysicalPlane { get; set; }
    }
}
