using System;
using System.Collections.Generic;
using Rendario.Common.Metadata;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Maps.Plugin.SEM.API;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	/// <summary>
	/// Defines a job for running autofunctions
	/// </summary>
	public class AutofunctionsJobParameters : SemTileLayerJobParameters
	{
		public bool RunsOnTileset { get; set; }
		/// <summary>
		/// Index of energy set
		/// </summary>
		public int EnergyIndex { get; set; }
		/// <summary>
		/// Current optical settings of the Microscope
		/// </summary>
		public AbsoluteOpticalSettings WorkOpticalSettings { get; set; }
		/// <summary>
		/// The autofunctions to be run
		/// </summary>
		public IList<IAutofunctionDefinition> Autofunctions { get; set; }
		/// <summary>
		/// Quad, with which we acquire in the acq.setting
		/// </summary>
		public int ReferenceQuad { get; set; }
		/// <summary>
		/// Starts as an empty list, so callers can add quads without a null check.
		/// </summary>
		public List<int> SelectedQuads { get; set; } = new List<int>();

		public BeamType BeamType { get; set; }
		/// <summary>
		/// Index of energy set, with which we acquire in the acq.setting
		/// </summary>
		public int ReferenceEnergyIndex { get; set; }
		/// <summary>
		/// Tileset name
		/// </summary>
		public string TilesetName { get; set; }
		public Pair<int> TilesetResolution { get; set; }
		/// <summary>
		/// Only the constructor sets this; null means no aligning type was given.
		/// </summary>
		public AligningType? AligningType { get; private set; }
		public AcquisitionPosition AcquisitionPosition { get; set; }
		public int CurrentPhysicalPlane { get; set; }

		public TileCoord TileCoord { get; set; }

		public IList<ISelectedTileList> SelectedTileLists { get; set; }

		/// <summary>
		/// Both permission arguments use DefaultJobPermissions.
		/// </summary>
		public AutofunctionsJobParameters(Guid tileLayerGuid, AligningType? aligningType = null) : base(tileLayerGuid, DefaultJobPermissions, DefaultJobPermissions)
		{
			DisplayName = "Autofunctions Job";
			AligningType = aligningType;
			// Starts at -1 instead of the int default of 0, so an unset plane differs from plane
			// 0.
			CurrentPhysicalPlane = -1;
		}
	}
}
