/*
 * Checks the navcam, snapshot and preview imaging jobs against a TestWorld whose project JSON is
 * edited before creation to set up the microscope and the layers. Each test runs a job, then
 * checks the microscope records in order, the synchronizer records sent to the host, the files
 * written into the project data folder and the microscope's state after the job. ChangedLayerB is
 * the shared setup that makes layer B differ from the microscope's starting state, so each change
 * and restore leaves a visible record. NavcamImage finds the navcam TIFF from its synchronizer
 * record, and Delete removes it together with its .json sidecar.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Microscope;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.JobsParameters;
using Rendario.Common.Metadata;
using Xunit;

namespace MEA.Tests
{
    public class ImagingJobsTests
    {
        [Fact]
        public void NavcamGrabsTheWidestInfraredResolutionIntoATiffForTheHostAndReturnsToTheSightPosition()
        {
            // Three IR resolutions are offered; the widest is 320x240 (320 beats 200 and 160), and
            // both the grab record and the saved TIFF must have that size.
            var world = TestWorld.Create(p => p["Microscope"]["Resolutions"] = JObject.Parse("{ 'IR': [[160, 120], [320, 240], [200, 150]] }"));
            TestWorld.Run(world, world.CreateJobParameters("navcam"));

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            // Records from the IR sight position onward: m[1] sets the NavCam detector on quad 3,
            // m[2] is the grab, m[3] moves back to the Electron sight position.
            var m = world.Microscope.Records.SkipWhile(r => !r.Contains("sight position of the IR beam")).ToList();
            Assert.Contains("imaging: IR quad 3 detector NavCam", m[1]);
            Assert.StartsWith("imaging: grab IR quad 3 320x240", m[2]);
            Assert.Contains("sight position of the Electron beam", m[3]);
            Assert.Equal(BeamType.Electron, world.Microscope.CurrentBeamType);
            var path = NavcamImage(world);
            using (var image = new Bitmap(path))
            {
                Assert.Equal(ImageFormat.Tiff.Guid, image.RawFormat.Guid);
                Assert.Equal(new Size(320, 240), image.Size);
            }
            Delete(path);

            // Without infrared, the grab is expected at 2048x1768 instead of a size from the
            // resolution list.
            world = TestWorld.Create(p => p["Microscope"]["InfraredAvailable"] = false);
            TestWorld.Run(world, world.CreateJobParameters("navcam"));
            Assert.Contains(world.Microscope.Records, r => r.StartsWith("imaging: grab IR quad 3 2048x1768"));
            Delete(NavcamImage(world));
        }

        [Fact]
        public void NavcamRefusedUnderVacuumIsAnErrorWhileAFailedGrabIsNotAndRestoresTheSightPosition()
        {
            // An external NavCam while the chamber is pumped is refused before the job touches the
            // microscope: it is an error, and there is no sight position or grab record.
            var world = TestWorld.Create(p => p["Microscope"]["NavCamExternal"] = true);
            TestWorld.Run(world, world.CreateJobParameters("navcam"));
            Assert.Equal(1, TestWorld.Count(world, "Job stopped"));
            Assert.Equal("External NavCam is not accessible while under vacuum.", world.Director.LastErrorMessage);
            Assert.EndsWith("(IsError=True, SkipJob=False)", world.Director.Records.Single(r => r.StartsWith("Error in ")));
            Assert.DoesNotContain(world.Microscope.Records, r => r.Contains("sight position") || r.Contains("grab"));

            // The chamber is pumped once the navigation camera is in place: the grab fails inside the job.
            world = TestWorld.Create(p => { p["Microscope"]["NavCamExternal"] = true; p["Microscope"]["VacuumPumped"] = false; });
            // The chamber starts unpumped so the check before the job passes; the handler pumps it
            // once the IR sight position is reached, so the grab inside the job hits the same
            // refusal.
            var chamber = (SemVacuumChamber)world.Microscope.VacuumChamber;
            world.Microscope.Recorded += text =>
            {
                if (text.Contains("sight position of the IR beam"))
                {
                    chamber.SetState(VacuumChamberState.Pumped);
                }
            };
            TestWorld.Run(world, world.CreateJobParameters("navcam"));
            // That failure is reported with a prefixed message, as not an error, and the job still
            // moves back to the Electron sight position and sends no navcam image.
            Assert.Equal("Nav-Cam acquisition failed with message: External NavCam is not accessible while under vacuum.", world.Director.LastErrorMessage);
            Assert.EndsWith("(IsError=False, SkipJob=False)", world.Director.Records.Single(r => r.StartsWith("Error in ")));
            Assert.Contains("sight position of the Electron beam", world.Microscope.Records.Last(r => r.Contains("sight position")));
            Assert.DoesNotContain(world.Synchronizer.Records, r => r.StartsWith("Navcam image"));
        }

        [Fact]
        public void SnapshotSetsTheQuadMovesZeroesShiftTurnsTheBeamOnAndSendsItsFieldOfView()
        {
            var world = TestWorld.Create(ChangedLayerB);
            // Cast so the Fov the job writes into the parameters can be read after the run.
            var parameters = (SnapshotJobParameters)world.CreateJobParameters("snapshot", "Layer B");
            TestWorld.Run(world, parameters);

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            var m = world.Microscope.Records.ToList();
            var grab = m.FindIndex(r => r.StartsWith("imaging: grab"));
            // Each "is var" binds the index inside the assertion; every setup step must be present
            // (index >= 0) and come before the grab.
            Assert.True(m.FindIndex(r => r.Contains("Electron quad 2 detector BSE")) is var d && d >= 0 && d < grab);
            // The contrast moves from 0.5 to the Gain of 0.7 set on layer B's optics by
            // ChangedLayerB.
            Assert.True(m.FindIndex(r => r.Contains("contrast 0.5 -> 0.7")) is var o && o >= 0 && o < grab);
            Assert.True(m.FindIndex(r => r.Contains("move to x=60.000 y=-40.000 um")) is var s && s >= 0 && s < grab);
            // ChangedLayerB turns the beam off, so the job must turn it on before grabbing.
            Assert.True(m.FindIndex(r => r == "beam: Electron turned on") is var b && b >= 0 && b < grab);
            // The grab shows the beam shift zeroed and the layer's 30 um field width, not the
            // microscope's 50 um.
            Assert.Contains("quad 2 128x96, HFW 30.000 um, at x=60.000 y=-40.000 um, shift [0.0; 0.0] nm", m[grab]);

            // The z part of the file name follows CutIndex: 0 here, while the snapshot below with
            // CutIndex 7 writes snapshot_z0007_001.tif.
            var stored = Path.Combine(world.Project.DataFolderPath, "Snapshots", "snapshot_z0000_001.tif");
            Assert.True(File.Exists(stored));
            Assert.Equal("imaging: image saved " + stored, m[grab + 1]);
            // The FOV in metres: centre (60, -40) um; size 30 um wide by 30 * 96 / 128 = 22.5 um
            // high; rotation 3 deg from the microscope's scan rotation.
            Assert.StartsWith($"Snapshot: {stored} beam Electron HV 3000 V, FOV centre (6E-05; -4E-05) size 3E-05 x 2.25E-05 m rotation 3 deg",
                world.Synchronizer.Records.Single(r => r.StartsWith("Snapshot")));
            Assert.Equal(new[] { 60e-6, -40e-6, 30e-6, 22.5e-6, 3 },
                new[] { parameters.Fov.CenterX, parameters.Fov.CenterY, parameters.Fov.Width, parameters.Fov.Height, parameters.Fov.RotationDeg });
            // The microscope's 50 um field width is back after the job.
            Assert.Equal(50e-6, world.Microscope.GetHfw(BeamType.Electron));
        }

        [Fact]
        public void SnapshotWithoutPositionOpticsOrFieldWidthGrabsWhereTheMicroscopeIsAndStoresForTheCut()
        {
            var world = TestWorld.Create();
            // A copy of the single-tile scan settings, so zeroing HFV leaves the layer's own
            // settings untouched.
            var settings = world.Tileset(world.Layer(null)).ScanSetForSingleTile.MakeCopy();
            settings.HFV = 0;
            // No position, optics or detector are given, and HFV is 0, so the job must grab where
            // the microscope already is.
            var parameters = new SnapshotJobParameters { Quad = new Quad(1, null), AcquisitionSettings = settings, BeamType = BeamType.Electron, CutIndex = 7 };
            TestWorld.Run(world, parameters);

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            Assert.DoesNotContain(world.Microscope.Records, r => r.Contains("move to") || r.Contains("detector") || r.Contains("optics") || r.StartsWith("HFW"));
            // The grab uses the microscope's own 100 um field width at the stage's current
            // position.
            Assert.Contains(world.Microscope.Records, r => r.StartsWith("imaging: grab (energy 0) Electron quad 1 128x72, HFW 100.000 um, at x=0.000 y=0.000 um"));
            // The width used is written back into the caller's settings, replacing the 0.
            Assert.Equal(100e-6, settings.HFV);
            Assert.True(File.Exists(Path.Combine(world.Project.DataFolderPath, "Snapshots", "snapshot_z0007_001.tif")));
            // Height 100 um * 72 / 128 = 56.25 um, sent as 5.625E-05 m.
            Assert.Contains("size 0.0001 x 5.625E-05 m", world.Synchronizer.Records.Single(r => r.StartsWith("Snapshot")));
        }

        [Fact]
        public void PreviewGrabsEachTileAtItsPositionSendsItAndRestoresTheMicroscopeAndTheLayer()
        {
            var world = TestWorld.Create(ChangedLayerB);
            var layer = world.Layer("Layer B");
            var before = layer.Permissions;
            var whileGrabbing = before;
            // Captures the layer's permissions at each grab record and keeps the previous value
            // for any other record.
            world.Microscope.Recorded += text => whileGrabbing = text.StartsWith("imaging: grab") ? layer.Permissions : whileGrabbing;
            TestWorld.Run(world, world.CreateJobParameters("preview", "Layer B"));

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            var m = world.Microscope.Records.ToList();
            var sent = world.Synchronizer.Records.Where(r => r.StartsWith("Preview image")).ToList();
            var tiles = world.Tileset(layer).Tiles;
            // Two tiles because ChangedLayerB sets two columns on layer B.
            Assert.Equal(2, tiles.Count);
            Assert.Equal(tiles.Count, sent.Count);
            for (var i = 0; i < tiles.Count; i++)
            {
                double x = tiles[i].Position.X, y = tiles[i].Position.Y;
                var at = string.Format(CultureInfo.InvariantCulture, "x={0:0.000} y={1:0.000} um", x * 1e6, y * 1e6);
                var move = m.FindIndex(r => r.StartsWith("stage: move to " + at));
                // The first grab after the stage move to this tile must be at the same position,
                // formatted in micrometres with three decimals.
                Assert.Contains($"128x96, HFW 30.000 um, {"at " + at}", m.Skip(move).First(r => r.StartsWith("imaging: grab")));
                Assert.StartsWith(string.Format(CultureInfo.InvariantCulture, "Preview image: layer Layer B at ({0}; {1}) hfw 3E-05 ", x, y), sent[i]);
                // The last space-separated word of the preview record is the image file path.
                Assert.True(File.Exists(sent[i].Split(' ').Last()));
            }
            // The layer's scan rotation of 10 deg replaces the microscope's 3 deg before the first
            // grab.
            Assert.True(m.IndexOf("scan rotation: Electron 3 -> 10 deg") < m.FindIndex(r => r.StartsWith("imaging: grab")));

            Assert.Equal(50e-6, world.Microscope.GetHfw(BeamType.Electron));
            Assert.Equal(3, world.Microscope.GetScanRotationDeg(BeamType.Electron));
            var position = ((SemStage)world.Microscope.Stage).CurrentMechanicalPosition;
            // The stage is back at the StageStart of (5, -3) um set by ChangedLayerB.
            Assert.Equal(new[] { 5e-6, -3e-6 }, new[] { position.X.Value.Meters, position.Y.Value.Meters });
            var shifts = m.Where(r => r.StartsWith("beam shift: Electron")).ToList();
            // Beam shift goes from the microscope's value to zero for the grabs, then back to the
            // first value.
            Assert.Equal(new[] { shifts[0], "beam shift: Electron [0.0; 0.0] nm", shifts[0] }, shifts);
            // WriteData is removed from the layer while grabbing and the original permissions are
            // back afterwards.
            Assert.False(whileGrabbing.HasFlag(Maps.Plugins.DataTypes.LayerPermission.WriteData));
            Assert.Equal(before, layer.Permissions);
        }

        [Fact]
        public void PreviewStaysAtTheLastTileUnlessAskedAndGivesThePermissionsBackWhenItFails()
        {
            var world = TestWorld.Create(ChangedLayerB);
            var parameters = (PreviewTilesJobParameters)world.CreateJobParameters("preview", "Layer B");
            // With ReturnToOriginalSettings off, HFW, rotation and stage stay as they were for the
            // last tile.
            parameters.ReturnToOriginalSettings = false;
            TestWorld.Run(world, parameters);
            Assert.Equal(30e-6, world.Microscope.GetHfw(BeamType.Electron));
            Assert.Equal(10, world.Microscope.GetScanRotationDeg(BeamType.Electron));
            Assert.Equal(parameters.Tiles.Last().Position.X, ((SemStage)world.Microscope.Stage).CurrentMechanicalPosition.X.Value.Meters);

            // An unpumped chamber stops the job when it tries to turn the beam on, before any
            // grab.
            world = TestWorld.Create(p => { ChangedLayerB(p); p["Microscope"]["VacuumPumped"] = false; });
            var layer = world.Layer("Layer B");
            var before = layer.Permissions;
            TestWorld.Run(world, world.CreateJobParameters("preview", "Layer B"));
            Assert.Equal(1, TestWorld.Count(world, "Job stopped"));
            Assert.Contains("cannot be turned on", world.Director.LastErrorMessage);
            // Two permission records: one taking write access away and one giving it back after
            // the failure.
            Assert.Equal(2, layer.Records.Count(r => r.Contains("permissions")));
            Assert.Equal(before, layer.Permissions);
            Assert.DoesNotContain(world.Microscope.Records, r => r.StartsWith("imaging: grab"));
        }

        /// <summary>Layer B of two tiles on quad 2 with a detector and optics; the microscope wider, turned, beam off, elsewhere.</summary>
        private static void ChangedLayerB(JObject project)
        {
            var layer = project["TileLayers"][1];
            layer["Columns"] = 2;
            // One quad, index 2 with the BSE detector, matching the "Electron quad 2 detector BSE"
            // record the snapshot checks.
            layer["Quads"] = JArray.Parse("[{ 'Index': 2, 'Detector': 'BSE' }]");
            // Gain 0.7 produces the contrast change the snapshot test expects.
            layer["Mea"]["EnergyLevels"][0]["Optics"] = JObject.Parse("{ 'Gain': 0.7, 'PositionShift': [1e-7, -2e-7] }");
            var microscope = project["Microscope"];
            microscope["Hfw"] = 50e-6;
            microscope["BeamOn"] = false;
            microscope["ScanRotationDeg"] = 3;
            // Start position that the preview must return the stage to.
            microscope["StageStart"] = JObject.Parse("{ 'X': 5e-6, 'Y': -3e-6 }");
        }

        private static string NavcamImage(MeaHost.HostWorld world)
        {
            // Single throws unless exactly one navcam record was sent; the path is the text after
            // the prefix.
            var path = world.Synchronizer.Records.Single(r => r.StartsWith("Navcam image: ")).Substring("Navcam image: ".Length);
            Assert.Equal(".tif", Path.GetExtension(path));
            Assert.True(File.Exists(path));
            return path;
        }

        private static void Delete(string path)
        {
            // File.Delete does not throw for a missing file, so a missing sidecar is not an error.
            File.Delete(path);
            File.Delete(path + ".json");
        }
    }
}
