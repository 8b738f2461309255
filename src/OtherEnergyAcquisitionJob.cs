/*
 * Acquires every tile of a tileset at one non-reference energy. It first splits the 0–100 progress
 * range among energy switching, alignment, stabilization and grabbing using time estimates. After
 * preparing the microscope, it visits each tile: move, one-time alignments on the first tile only,
 * tile alignments, optional stabilization against stored images of earlier cuts, and then a
 * multi-quad grab.
 */
using System;

using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Infrastructure;
using Rendario.Imaging;
using Maps.Plugin.SEM.API;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
	public class OtherEnergyAcquisitionJob : EnergyAcquisitionJob
    {
		public OtherEnergyAcquisitionJob()
		{
			Name = "OtherEnergyAcquisitionJob";
			DisplayName = "SE Acquisition";
		}

		protected override void Execute()
		{
			base.Execute();

			var switchingEnergyWeight = TimeEstimator.EnergySwitchTime;
			var tileStabilizationWeight = TimeEstimator.EstimateSingleStabilizationTime(pars.TileLayerGuid);
			var allTilesAcquisitionTime = TimeEstimator.EstimateSingleCutTilesetAcquisitionTime(pars.TileLayerGuid, false);
			// Splits the single-cut tileset time evenly across energies; with two energies, 200 s
			// gives 100 s for this energy.
			var tileAcqTimeWeight = (double) allTilesAcquisitionTime / pars.TotalNumberOfEnergies;
			var localAligningTimeWeight = TimeEstimator.EstimateLocalAligningTime(pars.TileLayerGuid);
			var tileTotalWeight = tileAcqTimeWeight + localAligningTimeWeight;

			// Stabilization time counts only when a stored image for the current cut can be
			// loaded; otherwise it is zeroed, so stabilizationPortion below becomes 0.
			if (CanLoadStoredImageForCut(0))
			{
				tileTotalWeight += tileStabilizationWeight * pars.Tiles.Count;
			}
			else
			{
				tileStabilizationWeight = 0;
			}
			// Portions are percentages of tileTotalWeight. Example: weight 100, switching 10 and 4
			// tiles give switching 10 and a total of 90, which is 22.5 per tile; local aligning is
			// divided by the tile count twice.
			var switchingEnergyPortion = switchingEnergyWeight / tileTotalWeight * 100;
			var totalTilesAcquisitionPortion = (tileTotalWeight - switchingEnergyWeight) / tileTotalWeight * 100;
			var perTileTotalAcquisitionPortion = totalTilesAcquisitionPortion / pars.Tiles.Count;
			var stabilizationPortion = tileStabilizationWeight / tileTotalWeight * perTileTotalAcquisitionPortion;
			var localAligningPortion = localAligningTimeWeight / tileTotalWeight * perTileTotalAcquisitionPortion / pars.Tiles.Count;
			var grabbingPortion = perTileTotalAcquisitionPortion - stabilizationPortion - localAligningPortion;


			var progress = 0.0;
			PrepareMicroscope();

			progress += switchingEnergyPortion;
			SetProgress(progress);

			var oneTimeAligningDone = false;
			foreach (var tile in pars.Tiles)
			{
				SetActivityDescription("Processing tile Y={0}, X={1}.", tile.Index.Y, tile.Index.X);
				AbortionPoint();

				MoveToTileWithOrWithoutCorrection(tile.Position, tile.ParentTileset);

				if (!oneTimeAligningDone)
				{
					ExecuteOneTimeAlignments(tile, progress, localAligningPortion);
					oneTimeAligningDone = true;
				}

				ExecuteTileAlignments(tile, progress, localAligningPortion);
				progress += localAligningPortion;
				SetProgress(progress);

				AbortionPoint();

				var tileInfo = tile.ToTileInfo(energyLevel, pars.EnergyIndex, indexOfPhysicalPlane);

				// Stabilization runs only with long-term drift correction on and when it is not
				// limited to the reference energy.
				if (pars.UseLongTermDriftCorrection &&
					!stabilizationSettings.UseOnlyReferenceEnergyForStabilization)
				{
					SetActivityDescription("Stabilizing...");

					using var testingImage = MicroscopeManager.Imaging.GrabImage(beamType, tileSettingsCoarse,
						pars.EnergyIndex, referenceQuadIndex);
					if (SemJobHelper.SemSettingsService.Settings.Stabilization.SaveTestingImages)
						DataStorage.StoreTestingTileImage(testingImage, tileInfo);

					// Tries stored reference images from successively earlier acquired cuts. Step
					// i looks back i × AcquireEveryNthCut cuts, so with every second cut, i = 1
					// loads offset -2; the first usable image ends the search.
					for (var i = 0; i < stabilizationSettings.ImagesToTryRegisterBackwards; i++)
					{
						if (i > 0)
							Maps.LoggingService.Log.Warning(this, $"Trying to stabilize {i} images back.");

						if (CanLoadStoredImageForCut(-i * pars.AcquireEveryNthCut))
						{
							AbortionPoint();

							using (var referenceImage =
								DataStorage.TryLoadReferenceTileImage(tileInfo, -i * pars.AcquireEveryNthCut))
							{
								if (referenceImage == null)
								{
									Maps.LoggingService.Log.Warning(this, $"Image {i} is not available.");
									// A missing image for the current cut counts as success, since
									// nothing can be registered yet.
									if (i == 0)
										pars.RegistrationSuccessful = true;
									continue;
								}

								Maps.LoggingService.Log.Trace(this, $"Registering Testing image with Reference image {indexOfPhysicalPlane + -i * pars.AcquireEveryNthCut} (between energies).");

								var registrationResult = RegisterImages(referenceImage, testingImage);

								// A failed registration is recorded and the next older image is
								// tried.
								if (!registrationResult.Successfull)
								{
									pars.RegistrationSuccessful = registrationResult.Successfull;
									continue;
								}

								var correctionToUse = GetCorrectionToUse(tile.ParentTileset);
								var correctionToApply = GetCorrection(registrationResult, tile);

								AcquisitionManager.ApplyCorrection_BeamShiftOnlyIfPossible(tile.Position,
									correctionToUse, correctionToApply, beamType);

								// false keeps the tile's previous LastCorrection; only the
								// long-term sum and the stored drift data change.
								ApplyCalculatedCorrection(registrationResult, tile, false);
							}

							pars.RegistrationSuccessful = true;

							break;
						}
					}

					progress += stabilizationPortion;
					SetProgress(progress);
				}

				SetActivityDescription("Grabbing final image...");

				var multiParams = CreateMultiQuadJobParameters(tileInfo);
				multiQuadGrabJob.SetParameters(multiParams);
				multiQuadGrabJob.SetProgressPortion(progress, progress + grabbingPortion);
				ExecuteSubjob(multiQuadGrabJob);

				progress += grabbingPortion;
				SetProgress(progress);

				AbortionPoint();
			}

			// Forces completion to 100 whatever the summed portions reached.
			SetProgress(100);

			SetResult(JobResult.OK());
		}
    }
}
