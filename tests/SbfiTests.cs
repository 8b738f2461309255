/*
 * Runs SBFI jobs in a TestWorld whose project JSON sets the slicing settings, layers and
 * microscope behaviour, then checks the slicer records, the synchronizer records for the UI, the
 * debris files in the data folder and the engine's progress. World builds a variant with a slice
 * count and debris check and with alignment off; CuttingOnly also deselects both layers so only
 * cutting runs; Unregistrable makes every cut's image fail registration. The readiness test
 * changes the microscope, stage, slicer, shared public states and job type one at a time, and
 * Expect checks that the error text and CanBeStarted agree.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Newtonsoft.Json.Linq;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Microscope;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Xunit;

namespace MEA.Tests
{
    public class SbfiTests
    {
        [Fact]
        public async Task SbfiCutsAcquiresEachLayerPerCutAlignsBrieflyEveryMthCutWithProgressByEstimates()
        {
            var world = TestWorld.Create(p =>
            {
                // Sample back step of 200 nm, with the camera unpaused while the slicer moves.
                p["Sem"]["AppSettings"] = JObject.Parse("{ Instrument: { UnpauseCamWhenSlicerIsMoving: true }, Slicer: { SampleBackStep_nm: 200 } }");
                p["Sem"]["VsJob"].Replace(JObject.Parse("{ SliceThickness: 3e-8, NumberOfSlicesToPerform: 2, CuttingVelocity: 3e-4, KnifeBeforeSlice: 2.5e-3, "
                    + "KnifeAfterSlice: 5e-4, FeedLastCuttingPosition: 1.2e-4, AlignAfterMSlices: true, MSlices: 2 }"));
                p["Microscope"]["FeedStart"] = 1.2e-4;
            });
            var estimator = world.Locator.GetService<ITimeEstimator>();
            // Estimated time of one round: every tileset's acquisition plus cutting, debris
            // detection and debris removal.
            var round = world.TileLayers.Sum(l => estimator.EstimateTotalTilesetAcquisitionTime(l.Guid)) + estimator.EstimateCuttingTime()
                + estimator.EstimateDebrisDetection() + estimator.EstimateDebrisRemoval();
            double afterFirstCut = -1, afterFirstRound = -1;
            // Progress is captured at the moment the given synchronizer record is raised; -1 stays
            // if it never comes.
            world.Synchronizer.Recorded += text => afterFirstCut = text == "Cut index: 1 slices performed" ? world.Engine.Progress : afterFirstCut;
            world.Synchronizer.Recorded += text => afterFirstRound = text == "Current slice: 2" ? world.Engine.Progress : afterFirstRound;

            var sbfi = (SbfiJobParameters)world.CreateJobParameters("sbfi");
            var size = await sbfi.EstimateDataSpaceNeededAsync(CancellationToken.None);
            Assert.Equal(new long[] { 147456, 184320 }, new[] { size.Expected, size.Maximum }); // A: 12 of 128 x 72, B: 3 of 128 x 96 + thumbnails
            TestWorld.Run(world, sbfi);

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            var m = world.Microscope.Records.ToList();
            // Traced cut: feed backs off 200 nm (0.120000 to 0.119800 mm), knife to 2.5 mm, feed
            // forward to 0.12 mm plus one 30 nm slice (0.120030), knife cuts down to 0.5 mm at
            // 3e-4 m/s = 0.3 mm/s, knife back to 0, feed backs off 200 nm again to 0.119830.
            Assert.Equal(new[] { "slicer: feed 0.120000 -> 0.119800 mm", "slicer: knife 0.000 -> 2.500 mm", "slicer: feed 0.119800 -> 0.120030 mm",
                "slicer: knife 2.500 -> 0.500 mm at 0.3 mm/s", "slicer: cut 1 made, 30.0 nm thick", "slicer: knife 0.500 -> 0.000 mm", "slicer: feed 0.120030 -> 0.119830 mm" },
                m.Where(r => r.StartsWith("slicer")).Take(7));
            // The cutting knife move falls between the start and stop of live acquisition on quad
            // 4.
            Assert.InRange(m.IndexOf("slicer: knife 2.500 -> 0.500 mm at 0.3 mm/s"), m.IndexOf("imaging: Electron live acquisition started (quad 4)"), m.IndexOf("imaging: Electron live acquisition stopped (quad 4)"));

            var ui = world.Synchronizer.Records.ToList();
            // Two slices times 12 layer A images and times 3 layer B images, and three
            // energy-settings records for layer A.
            Assert.Equal(new[] { 2 * 4 * 3, 2 * 3, 3 }, new[] { "Image: layer Layer A", "Image: layer Layer B", "Energy settings: layer Layer A" }
                .Select(record => ui.Count(r => r.StartsWith(record))));
            // The first energy-settings record comes only after the second cut, with MSlices set
            // to 2.
            Assert.True(ui.FindIndex(r => r.StartsWith("Energy settings")) > ui.IndexOf("Cut index: 2 slices performed"));
            // With two slices each round is half of the job, so after the first cut the progress
            // is half of cutting time over round time, within 0.001.
            Assert.InRange(afterFirstCut - 0.5 * estimator.EstimateCuttingTime() / round, -0.001, 0.001);
            Assert.Equal(0.5, afterFirstRound, 6);
        }

        [Fact]
        public void DebrisIsFoundAndSweptAwayByTheKnifeOrKeptAfterTheTriesAllowed()
        {
            // Three slices with debris checks and no layers, so only cutting and debris handling
            // run.
            var world = CuttingOnly(3);
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            // Plane 2 first shows debris, and after the sweep is checked again as ok.
            Assert.Equal(new[] { "2 DEBRIS", "2 ok", "3 ok" }, DebrisRows(world));
            var m = world.Microscope.Records.ToList();
            var swept = m.IndexOf("slicer: debris swept away by the knife");
            // Before the sweep the feed backs off 30 nm (0.100100 to 0.100070 mm) and the knife
            // moves to 2.1 mm.
            Assert.Equal("slicer: knife 0.000 -> 2.100 mm", m[swept - 1]);
            Assert.Equal("slicer: feed 0.100100 -> 0.100070 mm", m[swept - 2]);
            Assert.Contains("last_clear_plane=3", File.ReadAllText(DebrisFile(world, "last_clear.ini")));

            // With DebrisClearingMoves set to 20 the debris on plane 2 is never cleared: three
            // DEBRIS rows, two sweeps, two 30 nm back-offs (0.100100 to 0.100040 mm), and the last
            // clear plane stays 1.
            world = CuttingOnly(2, p => p["Microscope"]["DebrisClearingMoves"] = 20);
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            Assert.Equal(new[] { "2 DEBRIS", "2 DEBRIS", "2 DEBRIS" }, DebrisRows(world));
            m = world.Microscope.Records.ToList();
            Assert.Equal(2, m.Count(r => r == "slicer: knife 0.000 -> 2.100 mm"));
            Assert.Contains("slicer: feed 0.100100 -> 0.100040 mm", m);
            Assert.Contains("last_clear_plane=1", File.ReadAllText(DebrisFile(world, "last_clear.ini")));
        }

        [Fact]
        public void NoStopsBeforeCuttingAndAPauseBetweenLayersResumesWithoutCuttingAgain()
        {
            var world = CuttingOnly(2);
            // Answering No to the dialog before cutting stops the job with no cut, reported as
            // stopped by the user.
            world.Dialogs.EnqueueAnswer(MessageDialog.Result.No);
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            Assert.Equal(0, ((MicrotomeSlicer)world.Microscope.Slicer).CutCount);
            Assert.Contains("SBFI job stopped (by user: True)", world.Synchronizer.Records);

            world = World(2, false);
            var slicer = (MicrotomeSlicer)world.Microscope.Slicer;
            var paused = false;
            var cutsBeforeLayerB = -1;
            world.Synchronizer.Recorded += text =>
            {
                if (text == "Refresh channels: layer Layer A" && !paused)
                {
                    paused = true;
                    world.Engine.Pause();
                    // Waits inside the handler until the engine is Stopping, so the pause has
                    // taken effect before this record's handling ends.
                    TestWorld.WaitFor(() => world.Engine.State == JobState.Stopping);
                }
                // Stores the cut count at the first layer B image and keeps it after that; -1
                // means no layer B image yet.
                cutsBeforeLayerB = text.StartsWith("Image: layer Layer B") && cutsBeforeLayerB < 0 ? slicer.CutCount : cutsBeforeLayerB;
            };
            var sbfi = world.CreateJobParameters("sbfi");
            TestWorld.Run(world, sbfi);
            // The paused run made one cut and all 12 layer A images, but no layer B image.
            Assert.Equal(new[] { 1, 12, -1 }, new[] { slicer.CutCount, world.Synchronizer.Records.Count(r => r.StartsWith("Image: layer Layer A")), cutsBeforeLayerB });

            // The same parameters run again with one more slice; paused is already true, so the
            // handler does not pause again.
            Settings(world).NumberOfSlicesToPerform = 1;
            TestWorld.Run(world, sbfi);
            var ui = world.Synchronizer.Records;
            // The resumed run reaches layer B after one cut, images it three times as cut 0
            // without cutting again, and then makes one more cut.
            Assert.Equal(new[] { 1, 2, 24, 3 }, new[] { cutsBeforeLayerB, slicer.CutCount, ui.Count(r => r.StartsWith("Image: layer Layer A")),
                ui.Count(r => r.StartsWith("Image: layer Layer B") && r.Contains(" cut 0 ")) });
        }

        [Fact]
        public void FailedRegistrationsInARowStopTheJobOrWarnAndRestartTheCount()
        {
            // With a limit of one failure in a row and stopping on, the job stops after the second
            // cut with a warning.
            var world = Unregistrable(3, stop: true, maxInRow: 1);
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            Assert.Equal(2, ((MicrotomeSlicer)world.Microscope.Slicer).CutCount);
            Assert.Equal(1, TestWorld.Count(world, "Job stopped"));
            Assert.Contains("Warning: job stopped, registration failed 1 times in a row", world.Synchronizer.Records);

            // Without stopping, all four cuts run and the warning is sent once.
            world = Unregistrable(4, stop: false, maxInRow: 2);
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            Assert.Equal(4, ((MicrotomeSlicer)world.Microscope.Slicer).CutCount);
            Assert.Equal(1, world.Synchronizer.Records.Count(r => r == "Warning: registration issues"));
        }

        [Fact]
        public void ReadinessFollowsTheMicroscopeTheProjectAndTheSubJobs()
        {
            // A tile of layer B left unqueued puts its sub job in error.
            var world = TestWorld.Create(p => p["TileLayers"][1]["TilesNotQueued"] = JArray.Parse("[ { Column: 0, Row: 0 } ]"));
            var sbfi = (SbfiJobParameters)world.CreateJobParameters("sbfi");
            var microscope = world.Microscope;
            var stage = (SemStage)microscope.Stage;
            var slicer = (MicrotomeSlicer)microscope.Slicer;
            var mode = (SemJobTypeService)world.ProjectHelper.JobTypeService;
            try
            {
                Expect(sbfi, "Some of the SBFI sub jobs has an error.");
                ((SemTilelayerAcquisitionJobParameters)world.TileLayerList.SbfiModeTilesetsParameters.Last()).IsScheduled = false;
                Expect(sbfi, null);
                Assert.Equal("Some of the unscheduled SBFI sub jobs has an error.", sbfi.WarningMessage);

                stage.MoveTo(new Position(0, 0, at: 0.05), null);
                Expect(sbfi, "Tilt has to be zero.");
                stage.MoveTo(new Position(0, 0, at: 0), null);
                stage.SetSamplePlane(true, 2);
                Expect(sbfi, "Sample plane cannot be set.");
                stage.SetSamplePlane(false, 0);
                microscope.SetConnected(false);
                // Messages from several failing checks are joined with newlines in this order.
                Expect(sbfi, "Cannot retrieve tilt values from stage." + Environment.NewLine + "The microscope is not connected."
                    + Environment.NewLine + "Some of the SBFI sub jobs has an error.");
                microscope.SetConnected(true);
                slicer.SetReadyForSbfi(false, "The knife is not homed.");
                Expect(sbfi, "The knife is not homed.");
                microscope.SetConnected(false); // the microtome, not ready, does not report the change
                Expect(sbfi, "Cannot retrieve tilt values from stage." + Environment.NewLine + "The knife is not homed."
                    + Environment.NewLine + "Some of the SBFI sub jobs has an error.");
                microscope.SetConnected(true);
                slicer.SetReadyForSbfi(true);
                PublicStates.S.PolishingIsRunning.Set(true);
                Expect(sbfi, "Polishing usecase is running!");
                PublicStates.S.PolishingIsRunning.Set(false);
                Settings(world).NumberOfSlicesToPerform = 0;
                Expect(sbfi, "Zero slices planned for cutting.");
                ((SemVacuumChamber)microscope.VacuumChamber).SetState(VacuumChamberState.Vented);
                Expect(sbfi, "Zero slices planned for cutting." + Environment.NewLine + "Vacuum Chamber is not pumped.");
                mode.JobType = JobType.MultiEnergy;
                Expect(sbfi, "SBFI mode is not active.");
                // Setting CanBeStarted does not stick while SBFI mode is not active.
                sbfi.CanBeStarted = true;
                Assert.False(sbfi.CanBeStarted);
                PublicStates.S.SBFIJob_IsRunning.Set(true);
                // While the running flag is set, no error message is reported.
                Assert.Null(sbfi.ErrorMessage);

                PublicStates.S.SBFIJob_IsRunning.Set(false);
                mode.JobType = JobType.Sbfi;
                Settings(world).NumberOfSlicesToPerform = 2;
                ((SemVacuumChamber)microscope.VacuumChamber).SetState(VacuumChamberState.Pumped);
                Expect(sbfi, null);
            }
            finally
            {
                // The shared public state flags are reset here so a failing assertion does not
                // leave them set.
                PublicStates.S.PolishingIsRunning.Set(false);
                PublicStates.S.SBFIJob_IsRunning.Set(false);
                sbfi.Dispose();
            }
        }

        private static void Expect(SbfiJobParameters sbfi, string error)
        {
            // Readiness holds only as a pair: a null error message exactly when the job can be
            // started.
            Assert.Equal(error, sbfi.ErrorMessage);
            Assert.Equal(error == null, sbfi.CanBeStarted);
        }

        private static MeaHost.HostWorld World(int slices, bool checkDebris, Action<JObject> change = null)
        {
            return TestWorld.Create(p =>
            {
                var vs = p["Sem"]["VsJob"];
                vs["NumberOfSlicesToPerform"] = slices;
                vs["CheckDebrisAfterCut"] = checkDebris;
                vs["AlignAfterMSlices"] = false;
                // The extra change runs last, so it can override the values set above.
                change?.Invoke(p);
            });
        }

        private static MeaHost.HostWorld CuttingOnly(int slices, Action<JObject> change = null)
        {
            return World(slices, true, p =>
            {
                // Both layers deselected, so no imaging runs between cuts.
                p["TileLayers"][0]["SelectedForAcquisition"] = p["TileLayers"][1]["SelectedForAcquisition"] = false;
                change?.Invoke(p);
            });
        }

        private static MeaHost.HostWorld Unregistrable(int slices, bool stop, int maxInRow)
        {
            return World(slices, false, p =>
            {
                var a = p["TileLayers"][0];
                // One tile and one image to try backwards, with drift correction on, so
                // registration depends on a single previous image.
                a["Columns"] = a["Rows"] = a["PositionAlignment"]["ImagesToTryBackwards"] = 1;
                a["LongTermDriftCorrection"] = true;
                p["TileLayers"][1]["SelectedForAcquisition"] = false;
                p["Microscope"]["ChangePerCut"] = Math.PI; // each cut's image the negative of the last one's
                p["Sem"]["AppSettings"] = JObject.FromObject(new { Stabilization = new { MaxNumberOfBadlyRegisteredInRow = maxInRow, StopAfterFailedRegistration = stop } });
            });
        }

        private static VsJobSettings Settings(MeaHost.HostWorld world)
        {
            // Cast to the concrete settings so NumberOfSlicesToPerform can be changed between runs
            // and checks.
            return (VsJobSettings)world.ProjectHelper.SemProjectSettings.VsJobSettings;
        }

        private static string DebrisFile(MeaHost.HostWorld world, string name)
        {
            // Searches all subfolders of the data folder; Single throws unless exactly one file
            // has that name.
            return Directory.GetFiles(world.Project.DataFolderPath, name, SearchOption.AllDirectories).Single();
        }

        private static string[] DebrisRows(MeaHost.HostWorld world)
        {
            // Skips the header row and keeps column 0 with the trimmed column 4, such as "2
            // DEBRIS".
            return File.ReadAllLines(DebrisFile(world, "debris.csv")).Skip(1).Select(l => l.Split(',')).Select(c => c[0] + " " + c[4].Trim()).ToArray();
        }
    }
}
