/*
 * Builds the working state for aligning a tileset and decides, for each aligning type, whether an
 * autofunction applies. PrepareWorkingVariables takes the reference quad index, the beam type, the
 * first tile and the energy settings from the tileset. It also adds prepared single-tile scan
 * settings. AligningTypeSelector maps each AligningType to a predicate over an autofunction
 * definition, the selected tile lists and the current tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Common.Metadata;
using Maps.Common.PerseusBase;
using Maps.Plugin.SEM.API;
using Maps.Plugins.DataTypes;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Maps.Common;
using Rendario.Applications.Perseus.Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	public static class AligningHelper
	{
		static private AqSetting PrepareTestingAcquisitionSettings(Tileset tileset, int quad)
		{
			var testingAcquisitionSettings = tileset.ScanSetForSingleTile.MakeCopy();
			// this ensures that the settings don't have any params incorrectly set to 0 or other unusable state
			testingAcquisitionSettings.FillMissingParametersSmartly();
			return testingAcquisitionSettings;
		}
		public static AligningWorkingVariables PrepareWorkingVariables(Tileset tileset)
		{
			AligningWorkingVariables state = new AligningWorkingVariables();
			state.Quad = tileset.OtherSettings.ReferenceQuad.Index;
			state.BeamType = tileset.OtherSettings.BeamType;
			state.TestingSettings = PrepareTestingAcquisitionSettings(tileset, state.Quad);
			// First() throws if the tileset has no tiles, and only the first tile is kept.
			state.Tile = tileset.Tiles.First();
			state.EnergySettings = tileset.EnergySettings;
			return state;
		}

		private static bool DetermineIfTileSelected(IAutofunctionDefinition af, IList<ISelectedTileList> selectedTileLists, TileCoord currentTile)
		{
			// Gives false when no lists are passed or the autofunction names no list; a named list
			// that is not among them throws ArgumentException.
			if (selectedTileLists != null)
			{
				if (af.SelectedTilesListGuid.HasValue)
				{
					ISelectedTileList selectedList = selectedTileLists.FirstOrDefault(list => list.Guid == af.SelectedTilesListGuid.Value);

					if (selectedList == null)
					{
						throw new ArgumentException("Unknown tile list requested.");
					}
					return selectedList.SelectedTiles.Contains(currentTile);
				}
			}
			return false;
		}

		/// <summary>
		/// Once gives false when LocalSelected is also set, so an autofunction with both flags
		/// counts only as local. LocalAndCustomTileList gives true for a local autofunction even
		/// when the tile is not in its list.
		/// </summary>
		public static Dictionary<AligningType, Func<IAutofunctionDefinition, IList<ISelectedTileList>, TileCoord, bool>> AligningTypeSelector = new Dictionary<AligningType, Func<IAutofunctionDefinition, IList<ISelectedTileList>, TileCoord, bool>>()
		{
			{ AligningType.Full, (af, tiles, tile) => af.AlignSelected },
			{ AligningType.Brief, (af, tiles, tile) => af.BriefSelected },
			{ AligningType.Local, (af, tiles, tile) => af.LocalSelected },
			{ AligningType.Once, (af, tiles, tile) => af.OnceSelected && !af.LocalSelected },
			{ AligningType.CustomTileList, (af, tiles, tile) => DetermineIfTileSelected(af, tiles, tile) },
			{ AligningType.LocalAndCustomTileList, (af, tiles, tile) => af.LocalSelected || DetermineIfTileSelected(af, tiles, tile) }
		};

	}

	/// <summary>
	/// Working state filled by PrepareWorkingVariables and carried through aligning.
	/// </summary>
	public class AligningWorkingVariables
	{
		public int Quad { get; set; }
		public BeamType BeamType { get; set; }
		public AqSetting TestingSettings { get; set; }
		public Tile Tile { get; set; }
		public EnergySettings EnergySettings { get; set; }
	}
}
