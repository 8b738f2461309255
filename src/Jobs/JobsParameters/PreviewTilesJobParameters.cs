using System;
using System.Collections.ObjectModel;
using Rendario.Common.Metadata;
using Maps.Common.PerseusBase;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters
{
	/// <summary>
	/// Represents a job that acquires many tiles in a metrix and produces tiles and a virtual overview.
	/// </summary>
	public class PreviewTilesJobParameters : SemTileLayerJobParameters, ITilePreviewJob
	{
		/// <summary>
		/// A collection of tiles that should be acquired during job execution.
		/// </summary>
		public ReadOnlyCollection<Tile> Tiles { get; set; }
		/// <summary>
		/// The acquisition settings used for all of the tiles during job execution.
		/// </summary>
		public AqSetting PreviewSettings { get; set; }
		/// <summary>
		/// Additional settings used for job execution.
		/// </summary>
		public OtherSettings OtherSettings { get; set; }
		/// <summary>
		/// The energy level used for job execution (used to apply optical setting before job execution).
		/// </summary>
		public EnergyLevel EnergyLevel { get; set; }
		/// <summary>
		/// The quad that should be used in job execution (used so that new optical settings make sense).
		/// </summary>
		public Quad Quad { get; set; }
		/// <summary>
		/// The optical settings that will be applied before job execution.
		/// </summary>
		public AbsoluteOpticalSettings OpticalSettings { get; set; }
		/// <summary>
		/// The beam that is used for acquisition.
		/// </summary>
		public BeamType BeamType { get; set; }
		/// <summary>
		/// The rotation of the scan coordinates system with respect to the detector system, in degrees.
		/// </summary>
		public double ScanRotation { get; set; }
		/// <summary>
		/// The cut index used for tiles acquired during job execution (used to look for cut specific correction data).
		/// </summary>
		public int CutIndex { get; set; }
		/// <summary>
		/// The energy set index tiles acquired during job execution (used to store so they are not overwritten).
		/// </summary>
		public int EnergyIndex { get; set; }
		/// <summary>
		/// If true, the microscope will be restored to original settings after job execution.
		/// </summary>
		public bool ReturnToOriginalSettings { get; set; }
		/// <summary>
		/// Default constructor.
		/// </summary>
		public PreviewTilesJobParameters(Guid tileLayerGuid) : base(tileLayerGuid, DefaultJobPermissions, DefaultJobPermissions)
		{
			// Runs after the base constructor, so it replaces the "Unknown Job" fallback.
			DisplayName = "Preview Tiles Job";
		}
	}
}
