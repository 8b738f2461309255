using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Common.Metadata;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.DataStructures.EarlyTermination;
using Maps.Plugin.SEM.API;
using Rendario.Applications.Perseus.Base.Types;
using System.Collections.ObjectModel;
using Maps.Plugins.Interfaces;
using Maps.Plugins.DataTypes;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.Acquisition;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	/// <summary>
	/// Parameters for Energy Acquisition Job
	/// </summary>
	public class EnergyAcquisitionJobParameters : SemTileLayerJobParameters
	{
		/// <summary>
		/// Tiles to acquire
		/// </summary>
		public ReadOnlyCollection<Tile> Tiles { get; set; }
		/// <summary>
		/// Acquisition settings
		/// </summary>
		public AqSetting AcquisitionSettings { get; set; }
		/// <summary>
		/// Other Settings
		/// </summary>
		public OtherSettings OtherSettings { get; set; }
		/// <summary>
		/// Early Termination settings
		/// </summary>
		public EarlyTerminationSettings EarlyTerminationSettings { get; set; }
		/// <summary>
		/// Center position
		/// </summary>
		public AcquisitionPosition CenterPosition { get; set; }
		/// <summary>
		/// Current Energy Level
		/// </summary>
		public EnergyLevel EnergyLevel { get; set; }
		/// <summary>
		/// Current index of energy set
		/// </summary>
		public int EnergyIndex { get; set; }
		/// <summary>
		/// Reference energy level
		/// </summary>
		public EnergyLevel ReferenceEnergyLevel { get; set; }
		/// <summary>
		/// Index of Reference energy set
		/// </summary>
		public int ReferenceEnergyIndex { get; set; }
		/// <summary>
		/// If true, attempt correction after 1-2 cuts
		/// </summary>
		public bool UseInitialCorrection { get; set; }
		/// <summary>
		/// If true, runs autofunctions on first tile to account for long-term drift corrections
		/// </summary>
		public bool UseLongTermDriftCorrection { get; set; }
		/// <summary>
		/// Used for correction algorithm in acquisition optimization phase
		/// </summary>
		public int TotalNumberOfEnergies { get; set; }
		/// <summary>
		/// Current optical settings of the Microscope
		/// </summary>
		public AbsoluteOpticalSettings OpticalSettings { get; set; }
		/// <summary>
		/// Optical settings that will be applied to the Microscope
		/// </summary>
		public AbsoluteOpticalSettings ReferenceOpticalSettings { get; set; }
		/// <summary>
		/// Long term drift correction
		/// </summary>
		public BeamShiftXYCorrection LongTermCorrection { get; set; }
		/// <summary>
		/// Autofunctions to be run on the first tile
		/// </summary>
		public IList<IAutofunctionDefinition> Autofunctions { get; set; }
		/// <summary>
		/// Only code in this assembly can assign this.
		/// </summary>
		public BeamShiftXYCorrection LastOverviewCorrection { get; internal set; }
		public bool IsLast { get; set; }
		/// <summary>
		/// Tileset name
		/// </summary>
		public string TilesetName { get; set; }
		/// <summary>
		/// If true, tileset registration was a success
		/// </summary>
		public bool RegistrationSuccessful { get; set; }
		/// <summary>
		/// How often should the app request acquisition from the microscope
		/// </summary>
		public int AcquireEveryNthCut { get; set; }
		/// <summary>
		/// Describe how the focus should be computed
		/// </summary>
		public FocusSettings FocusJobSettings { get; set; }

		/// <summary>
		/// Only code in this assembly can assign this.
		/// </summary>
		public IList<ISelectedTileList> SelectedTileLists { get; internal set; }

		public JobType JobType { get; set; }

		/// <summary>
		/// Passes no permission arguments, so the base constructor's own defaults apply.
		/// </summary>
		public EnergyAcquisitionJobParameters(Guid tileLayerGuid) : base(tileLayerGuid)
		{
			DisplayName = "Energy Acquisition Job";
			// Starts true, so it reads false only after something records a failed registration.
			RegistrationSuccessful = true;
		}
	}
}
