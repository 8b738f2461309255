/*
 * Holds the settings for a job that reads illustration images for a tileset at a list of energy
 * indexes. The job starts with position correction and final-image saving on.
 */
using System;
using System.Collections.Generic;


using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;

using Maps.LoggingService;
using Maps.Plugins.DataTypes;


using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class ReadIllustrationImageJobParameters : SemTileLayerJobParameters
    {
        /// <summary>
        /// The setter is private and the constructor creates an empty list, so callers add to this
        /// list rather than replace it.
        /// </summary>
        public List<int> ListOfEnergyIndexesToCreateIllustrationImages { get; private set; }

        public IList<IAutofunctionDefinition> Autofunctions { get; set; }

        public Tileset Tileset { get; set; }

        public bool DoPositionCorrection { get; set; }

        public bool SaveFinalImage { get; set; }

        public bool SendEnergySettings { get; set; }

        /// <summary>
        /// SendEnergySettings stays false. Autofunctions and Tileset stay null until assigned.
        /// </summary>
        public ReadIllustrationImageJobParameters(Guid tilelayerGuid) : base(tilelayerGuid)
        {
            this.DisplayName = "Read Illustration Images Job";
            this.DoPositionCorrection = true;
            this.SaveFinalImage = true;
            this.ListOfEnergyIndexesToCreateIllustrationImages = new List<int>();
        }
    }
}
