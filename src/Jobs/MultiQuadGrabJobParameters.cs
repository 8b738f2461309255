/*
 * Parameters for grabbing several quads in one job: the target tile layer, the quads, the
 * acquisition and focus settings, the beam and tile info. It also holds the energy count and flags
 * for the last item, long-term drift correction and the job type. Here the layer Guid is a plain
 * settable property, not a constructor argument.
 */
using Rendario.Common.Metadata;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.Collections.ObjectModel;
using Maps.Plugins.DataTypes;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	public class MultiQuadGrabJobParameters : JobParameters
	{
		public Guid TileLayerGuid { get; set; }
		public ReadOnlyCollection<Quad> Quads { get; set; }
		public AqSetting AcquisitionSettings { get; set; }
		public BeamType BeamType { get; set; }
		public FocusSettings FocusJobSettings { get; set; }
		public bool IsFocusStackEnabled
		{
			// Reads through FocusJobSettings and its FocusStackingData, so both must be set before
			// this is read.
			get { return FocusJobSettings.FocusStackingData.IsFocusStackEnabled; }
		}
		public TileInfo TileInfo { get; set; }
		public int TotalNumberOfEnergies { get; set; }
		public bool IsLast { get; set; }
		public bool UseLongTermDriftCorrection { get; set; }
		public JobType JobType { get; set; }
	}
}
