/*
 * Runs acquisition jobs end to end in a simulated host made by TestWorld.Create. An optional
 * callback edits the JSON project description before the world is built. Each test checks the
 * outcome through the text records kept by the simulated microscope, synchronizer and acquisition
 * manager, and through the files written under the project's data folder. Most cases build a fresh
 * world, so one run's records and files never count toward the next. The Python scanning test runs
 * its acquisition inside a separate application domain. The private helpers find output files by a
 * path fragment, load final tile images and read back the SBFI registration result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Common.SimpleImageProcessing;
using Maps.Plugin.SEM.API;
using MeaHost;
using Newtonsoft.Json.Linq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Xunit;

namespace MEA.Tests
{
    public class AcquisitionTests
    {
        [Fact]
        public void AcquisitionGrabsReferenceEnergyFirstAndSendsEveryTileWithItsPlane()
        {
            var world = TestWorld.Create();
            TestWorld.Run(world, world.CreateJobParameters("acquire"));
            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            // Only records starting with "Image: layer Layer A" match, and the group keeps the
            // "tile [c, r] plane n" part. Records of any other kind are dropped by the Success
            // filter.
            var sent = world.Synchronizer.Records.Select(r => Regex.Match(r, @"^Image: layer Layer A (tile .* plane \d+) ")).Where(m => m.Success);
            // Tile is the inner loop, so the expected sequence holds 12 entries: all four tiles of
            // plane 1, then all four of plane 0, then all four of plane 2. Within each plane the
            // tiles go in the order 00, 10, 11, 01.
            var expected = from plane in new[] { 1, 0, 2 } from tile in new[] { "0, 0", "1, 0", "1, 1", "0, 1" } select $"tile [{tile}] plane {plane}";
            Assert.Equal(expected, sent.Select(m => m.Groups[1].Value));
            // an energy above the reference is reached from below through the reference
            Assert.Equal(new[] { "3 -> 1.5 kV", "1.5 -> 3 kV", "3 -> 5 kV", "5 -> 3 kV" }, AlignmentTests.HighVoltages(world));
            // Layer A writes reference images but no thumbnails. The second run, on Layer B, shows
            // the reverse: three final images with three thumbnails and no reference files.
            Assert.Equal(5, Files(world, "Reference").Length);
            Assert.Empty(Files(world, "Thumbnails"));

            world = TestWorld.Create();
            TestWorld.Run(world, world.CreateJobParameters("acquire", "Layer B"));
            Assert.Equal(3, Files(world, "Final").Length);
            Assert.Equal(3, Files(world, "Thumbnails").Length);
            Assert.Empty(Files(world, "Reference"));
        }

        [Fact]
        public void DriftStabilizationKeepsConsecutiveCutsAlignedAndReportsFailedRegistrations()
        {
            // Drift of the stage per cut, in metres.
            var drift = new Vector(1e-6, -0.6e-6);
            // Converts the drift to pixels at 20 um over 128 pixels (156.25 nm per pixel), with
            // the Y sign inverted. For example, 1e-6 gives 6.4 px and -0.6e-6 gives +3.84 px, a
            // length of about 7.46 px.
            var pixels = new Vector(drift.X / (20e-6 / 128), -drift.Y / (20e-6 / 128));
            // Both runs use the same drift, and the only difference is whether Sbfi marks the
            // position alignment autofunction as Local.
            foreach (var stabilized in new[] { true, false })
            {
                var world = Sbfi(drift, stabilized);
                Assert.True(RegistrationSuccessful(world));
                Assert.Contains(world.Synchronizer.Records, r => r.StartsWith("Image: layer Layer A tile [0, 0] plane 5 ") && r.Contains("cut 1 "));
                foreach (var tile in new[] { "y001_x001", "y002_x002" })
                {
                    foreach (var energy in new[] { "e00", "e01", "e02" })
                    {
                        // Measures the shift of cut 1 against cut 0 for the same tile and energy
                        // plane.
                        var shift = RegistrationX.Register(Image(world, "z0001_" + energy, tile), Image(world, "z0000_" + energy, tile), 25).ShiftInPixels;
                        // With stabilization the measured shift should itself be near zero.
                        // Without it, the shift should match the drift, so the expected pixels are
                        // subtracted first.
                        var residual = stabilized ? new Vector(shift.X, shift.Y) : new Vector(shift.X - pixels.X, shift.Y - pixels.Y);
                        // The tolerance is 10 % of the drift length, about 0.75 px for the drift
                        // above.
                        Assert.True(residual.Length < 0.1 * pixels.Length, $"{tile} {energy} stabilized {stabilized}: shift {shift}");
                    }
                }
            }

            // 12 um is beyond the registration's reach on the 38 um overview and on the tiles
            Assert.False(RegistrationSuccessful(Sbfi(new Vector(12e-6, 0), true)));
        }

        [Fact]
        public void EarlyTerminationByTimeDequeuesTheRemainingTiles()
        {
            // A tile takes 2 s stage move + 128 x 72 x 2 ms by the estimate: two tiles of a rectangle exceed 30 s
            foreach (var (rectangular, seconds, terminated) in new[] { (true, 30, true), (false, 30, false), (false, 0, true) })
            {
                // The estimate for one tile is 2 s of stage move plus 128 x 72 x 2e-3 = 18.43 s of
                // grab, about 20.4 s in total. A rectangle's two tiles therefore need about 40.9
                // s, above 30 s. The non-rectangular 30 s case runs to the end, and a 0 s limit
                // stops at once.
                var world = TestWorld.Create(p =>
                {
                    p["TileLayers"][0]["DwellTime"] = 2e-3;
                    p["TileLayers"][0]["EarlyTermination"] = new JObject { ["ByTime"] = true, ["MaxRunTimeSeconds"] = seconds, ["MakeRectangular"] = rectangular };
                });
                TestWorld.Run(world, world.CreateJobParameters("acquire"));
                Assert.Equal(1, TestWorld.Count(world, "Job completed"));
                // Terminated runs leave no tile queued. A run that is not terminated still shows
                // all four tiles queued afterwards.
                Assert.Equal(terminated ? 0 : 4, world.Layer(null).Tiles.Count(t => t.Queued));
                // The file count shows whether any tile of the e01 plane of the first cut was
                // written at all.
                Assert.Equal(terminated ? 0 : 4, Files(world, "z0000_e01").Length);
            }
        }

        [Fact]
        public void TilesFollowTheLayersOrderFromItsCentreAndSkipTilesNotQueued()
        {
            // Each digit pair is column then row, in the acquisition order expected for a 3 x 3
            // grid.
            var orders = new[]
            {
                ("Raster", "00 10 20 01 11 21 02 12 22"), ("Serpentine", "00 10 20 21 11 01 02 12 22"),
                ("SpiralInward", "00 10 20 21 22 12 02 01 11"), ("SpiralOutward", "11 21 22 12 02 01 00 10 20")
            };
            foreach (var (order, tiles) in orders)
            {
                var world = TestWorld.Create(p =>
                {
                    var layer = p["TileLayers"][1];
                    layer["Columns"] = layer["Rows"] = 3;
                    layer["ScanRotation"] = 90;
                    layer["TileAcquisitionOrder"] = order;
                    layer["TilesNotQueued"] = JArray.Parse("[{ 'Column': 1, 'Row': 2 }]");
                });
                var tileset = world.Tileset(world.Layer("Layer B"));
                Assert.Equal(tiles.Replace(" 12", ""), string.Join(" ", tileset.Tiles.Select(t => $"{t.Index.X}{t.Index.Y}")));
                // 128 x 96 pixels over 30 um, 10 % overlap, turned by the scan rotation about the layer's origin
                var corner = tileset.Tiles.Single(t => t.Index.X == 0 && t.Index.Y == 0).Position;
                // Precision 9 compares to the nanometre.
                Assert.Equal(60e-6 - 20.25e-6, corner.X, 9);
                Assert.Equal(-40e-6 - 27e-6, corner.Y, 9);
            }
        }

        [Fact]
        public void FocusStrategySetsTheWorkingDistanceOfEachTile()
        {
            // Each case pairs a focus JSON with the working distance expected at a stage position.
            // The interpolated plane passes through the three points. For example, at (20 um, 20
            // um) it gives 4e-3 + 0.5 x 40e-6 = 4.02e-3, and at (-20 um, -20 um) it gives 4e-3 +
            // 0.25 x 40e-6 = 4.01e-3.
            var cases = new (string, Func<double, double, double>)[]
            {
                ("{ 'Strategy': 'None' }", (x, y) => 4.15e-3), ("{ 'Strategy': 'Fixed', 'FixedValue': 4.02e-3 }", (x, y) => 4.02e-3),
                ("{ 'Strategy': 'Interpolated', 'InterpolationPoints': [[-20e-6, 20e-6, 4e-3], [20e-6, 20e-6, 4.02e-3], [-20e-6, -20e-6, 4.01e-3]] }", (x, y) => 4e-3 + 0.5 * (x + 20e-6) + 0.25 * (20e-6 - y))
            };
            foreach (var (focus, workingDistance) in cases)
            {
                var world = TestWorld.Create(p => p["TileLayers"][0]["Focus"] = JObject.Parse(focus));
                TestWorld.Run(world, world.CreateJobParameters("acquire"));
                // Every tile's metadata JSON in the first cut's e01 plane is checked at its own
                // StageX and StageY.
                foreach (var file in Files(world, "z0000_e01", ".json"))
                {
                    var metadata = JObject.Parse(File.ReadAllText(file));
                    Assert.Equal(workingDistance((double)metadata["StageX"], (double)metadata["StageY"]), (double)metadata["WorkingDistance"], 9);
                }
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ParametersFollowTheTileLayerTheManagerAndTheSelection()
        {
            var world = TestWorld.Create();
            var layer = world.Layer(null);
            // The cast object is the layer's selection, later used to toggle
            // IsSelectedForAcquisition and to raise a property change.
            var selection = (SemAcquisitionParameters)world.ProjectHelper.GetTilesetParameters(layer);
            var parameters = (SemTilelayerAcquisitionJobParameters)world.CreateJobParameters("acquire");
            Assert.Equal("Layer A", parameters.DisplayName);
            // The display name is read from the layer each time, not kept from creation.
            layer.DisplayName = "Renamed";
            Assert.Equal("Renamed", parameters.DisplayName);

            world.Microscope.SetConnected(false);
            Assert.False(parameters.CanBeStarted);
            Assert.Equal("The microscope is not connected.", parameters.ErrorMessage);
            world.Microscope.SetConnected(true);
            Assert.True(parameters.CanBeStarted);
            Assert.Null(parameters.ErrorMessage);

            // Scheduling and the selection's IsSelectedForAcquisition follow each other in both
            // directions.
            parameters.IsScheduled = true;
            selection.IsSelectedForAcquisition = false;
            Assert.False(parameters.IsScheduled);
            parameters.IsScheduled = true;
            Assert.True(selection.IsSelectedForAcquisition);

            // 4 tiles x 3 energies x 128 x 72 pixels of one byte, no thumbnails for very smart acquisition
            Assert.Equal(110592, (await parameters.EstimateDataSpaceNeededAsync(default)).Maximum);
            // No time estimate exists until a parameter change is reported. WaitFor then polls,
            // because the estimate only appears after the DwellTime change has been handled.
            Assert.Null(world.TileLayerManager.GetEstimatedTime(layer.Guid));
            selection.OnPropertyChanged("DwellTime");
            Assert.True(TestWorld.WaitFor(() => world.TileLayerManager.GetEstimatedTime(layer.Guid) > 0));
        }

        [Fact]
        public void PythonScanningReplacesOrFollowsTheGrabWhenTheAppSettingsEnableIt()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var script = Path.GetFullPath(Path.Combine(bin, "../../../../example/python-scanning.py"));
            // PATH is split on ':' and the first directory holding python3 is used. If none holds
            // it, First throws.
            var python = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "python3")).First(File.Exists);
            foreach (var (sequence, arguments) in new[] { ("Replace", "grab {resX} {resY} {outputFile}"), ("Follow", "saved {fileName}") })
            {
                // The app settings are those of the running program: an application domain has its own.
                var config = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mea-tests")).FullName, sequence + ".config");
                File.WriteAllText(config, "<configuration><appSettings><add key='PythonScanningEnabled' value='true'/>"
                    + $"<add key='PythonScanningSequence' value='{sequence}'/><add key='PythonScanningPathExecutable' value='{python}'/>"
                    + $"<add key='PythonScanningArguments' value='{script} {arguments}'/></appSettings></configuration>");
                // Each sequence gets its own domain whose configuration file enables Python
                // scanning with that sequence, executable and argument template.
                var domain = AppDomain.CreateDomain(sequence, null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = config });
                domain.DoCallBack(AcquireLayerB);
                // The file list and the grab count are read from the domain before it is unloaded.
                var finals = Directory.GetFiles((string)domain.GetData("folder"), "*_c0.tif", SearchOption.AllDirectories).Where(f => f.Contains("/Final/")).ToList();
                // Replace skips every data-source grab, and Follow still makes one grab for each
                // of the three final images.
                Assert.Equal(sequence == "Replace" ? 0 : 3, (int)domain.GetData("grabs"));
                AppDomain.Unload(domain);

                Assert.Equal(3, finals.Count);
                // The ramp is (x + y) mod 256 over 128 x 96 pixels. Replace runs must produce
                // exactly this pixel data, and Follow runs must not.
                var ramp = Enumerable.Range(0, 128 * 96).Select(i => (byte)((i % 128 + i / 128) % 256));
                Assert.All(finals, f => Assert.Equal(sequence == "Replace", ramp.SequenceEqual(AdornedImageIO.Load(f).Image.Pixels)));
                // A ".scanned" file next to each final image marks that the script ran on that
                // image after it was saved.
                Assert.All(finals, f => Assert.Equal(sequence == "Follow", File.Exists(f + ".scanned")));
            }
        }

        [Fact]
        public void AbortCancelsTheExternalActionThatIsRunning()
        {
            var world = TestWorld.Create();
            var action = new ExternalAction(() => world.Engine.Abort());
            // The shared service is swapped for the test action, and the finally block puts the
            // original back so later tests see it unchanged.
            var services = SemApi.Current.ExternalActionService;
            SemApi.Current.ExternalActionService = action;
            try
            {
                TestWorld.Run(world, world.CreateJobParameters("acquire", "Layer B"));
            }
            finally
            {
                SemApi.Current.ExternalActionService = services;
            }
            Assert.Equal(1, TestWorld.Count(world, "Job stopped"));
            // Cancelled is true only if the token was signalled within the 10 s wait.
            Assert.True(action.Cancelled);
        }

        /// <summary>An external plug-in's action before the tile set, which takes until it is cancelled (at most 10 s).</summary>
        private class ExternalAction : IExternalActionService, IExternalAcquisitionAction
        {
            private readonly Action abort;

            public ExternalAction(Action abort)
            {
                this.abort = abort;
            }

            public bool Cancelled { get; private set; }

            /// <summary>
            /// The event is never raised, so subscriptions are ignored.
            /// </summary>
            public event EventHandler<string> CurrentActivityDescriptionChanged { add { } remove { } }

            public IList<IExternalTileAcquisition> GetExternalTileAcquisitions(Guid tileSetGuid) => new List<IExternalTileAcquisition>();

            /// <summary>
            /// Returning itself makes this object the single action whose hooks the acquisition
            /// calls.
            /// </summary>
            public IList<IExternalAcquisitionAction> GetExternalAcquisitionActions(Guid tileSetGuid) => new List<IExternalAcquisitionAction> { this };

            public void PerformTileSetPreAcquisitionAction(Guid tileSetGuid, CancellationToken cancellationToken)
            {
                // The abort is started on another task because this method blocks right after,
                // waiting on the token.
                Task.Run(abort);
                // WaitOne returns true when the token is signalled and false when the 10 s run
                // out.
                Cancelled = cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
            }

            public void PerformTileSetPostAcquisitionAction(Guid tileSetGuid, SemAcquisitionResult acquisitionResult, CancellationToken cancellationToken)
            {
            }

            public void PerformTilePreAcquisitionAction(Guid tileSetGuid, int tileColumn, int tileRow, CancellationToken cancellationToken)
            {
            }

            public void PerformTilePostAcquisitionAction(Guid tileSetGuid, int tileColumn, int tileRow, SemAcquisitionResult acquisitionResult, CancellationToken cancellationToken)
            {
            }
        }

        /// <summary>
        /// Runs inside the separate application domain and hands its results back through the
        /// domain's data slots as a string and an int.
        /// </summary>
        private static void AcquireLayerB()
        {
            var world = TestWorld.Create();
            TestWorld.Run(world, world.CreateJobParameters("acquire", "Layer B"));
            AppDomain.CurrentDomain.SetData("folder", world.Project.DataFolderPath);
            // Counts the microscope records of grabs made through the data source.
            AppDomain.CurrentDomain.SetData("grabs", world.Microscope.Records.Count(r => r.Contains("grab (data source)")));
        }

        private static HostWorld Sbfi(Vector drift, bool stabilized)
        {
            // Sets a fixed 4.0 mm focus and switches Local on the fifth autofunction of Layer A
            // according to the stabilized flag. It also leaves Layer B out, applies the drift per
            // cut and turns off both the debris checks and the periodic alignment, so only the
            // drift differs between cuts.
            var world = TestWorld.Create(p =>
            {
                p["TileLayers"][0]["Focus"] = JObject.Parse("{ 'Strategy': 'Fixed', 'FixedValue': 4.0e-3 }");
                p["TileLayers"][0]["Autofunctions"][4]["Local"] = stabilized;
                p["TileLayers"][1]["SelectedForAcquisition"] = false;
                p["Microscope"]["DriftPerCut"] = new JArray(drift.X, drift.Y);
                p["Microscope"]["CutsWithDebris"] = new JArray();
                p["Sem"]["VsJob"]["CheckDebrisAfterCut"] = false;
                p["Sem"]["VsJob"]["AlignAfterMSlices"] = false;
            });
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            return world;
        }

        private static string[] Files(HostWorld world, string folder, string extension = ".tif")
        {
            // Matches "/" plus the fragment anywhere in the full path, so a fragment like
            // "z0000_e01" selects every folder whose name starts with it. The forward slash
            // assumes Unix-style paths.
            return Directory.GetFiles(world.Project.DataFolderPath, "*" + extension, SearchOption.AllDirectories).Where(f => f.Contains("/" + folder)).ToArray();
        }

        private static AdornedImage Image(HostWorld world, string plane, string tile)
        {
            // Single throws unless exactly one file of that plane ends with the tile's name.
            return AdornedImageIO.Load(Files(world, "Final/" + plane).Single(f => f.EndsWith($"tile_{tile}_c0.tif")));
        }

        private static bool RegistrationSuccessful(HostWorld world)
        {
            // Reads the registration result of the first tileset set up for the SBFI mode.
            return world.TileLayerList.SbfiModeTilesetsParameters.Cast<SemTilelayerAcquisitionJobParameters>().First().RegistrationSuccessful;
        }
    }
}
