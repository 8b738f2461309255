/*
 * Tests the energy alignment, autofunction and illustration jobs and the aligning-type selector
 * against the simulated host. They parse the text records it keeps, for example "name=value"
 * fields, "a -> b kV" voltage changes and "Energy settings" lines sent to the synchronizer, and
 * they list the files written under the project's data folder. HighVoltages is internal so that
 * the acquisition tests can reuse it. Worlds are fresh per test, except that the
 * failed-autofunction test reuses its world for a second job, so counts there include the first
 * run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Xunit;

namespace MEA.Tests
{
    public class AlignmentTests
    {
        [Fact]
        public void AlignEnergiesAlignsEachEnergyInAligningOrderWritesTheCsvBeforeAndAfterAndReturnsToTheReference()
        {
            var world = TestWorld.Create();
            TestWorld.Run(world, world.CreateJobParameters("align-energies"));

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            var sent = Sent(world);
            // The energies are aligned in the order 1, 0, 2, which also fixes the step numbering
            // of the image files checked below.
            Assert.Equal(new[] { "1", "0", "2" }, sent.Select(r => Regex.Match(r, @"energy (\d)").Groups[1].Value));
            Assert.All(sent, r => Assert.InRange(Value(r, "WD"), 3.98e-3, 4.02e-3));
            // The last change goes back to 3 kV, the voltage the run started at.
            Assert.Equal(new[] { "3 -> 1.5 kV", "1.5 -> 5 kV", "5 -> 3 kV" }, HighVoltages(world));
            var files = Files(world).Select(Path.GetFileName).ToList();
            foreach (var name in new[] { "step1_e01", "step2_e00", "step3_e02" })
            {
                Assert.Contains(name + "_a.tif", files);
                Assert.Contains(name + "_b.tif", files);
            }
            Assert.Contains("final_1500eV.tif", files);

            // header, then the reference settings and the corrections of the three energies, before and after
            var records = File.ReadAllLines(Files(world).Single(f => f.EndsWith("aligning.csv"))).Where(l => l.Length > 0).ToList();
            Assert.Equal(9, records.Count);
            // Field 4 is empty on the first record after the header and, on record 5, holds a
            // value within 20 um of 4 mm.
            Assert.Equal("", records[1].Split(';')[4]);
            Assert.InRange(double.Parse(records[5].Split(';')[4], CultureInfo.InvariantCulture), 3.98e-3, 4.02e-3);
        }

        [Fact]
        public void AlignEnergyStartsFromTheReferencePlusItsCorrectionFillsTheRestFromTheMicroscopeAndSendsTheResultBack()
        {
            var world = TestWorld.Create(p =>
            {
                // Levels 1 and 2 get their own gain and working distance. Level 2's values are the
                // ones the single-energy alignment must start from.
                var levels = p["TileLayers"][0]["Mea"]["EnergyLevels"];
                levels[1]["Optics"] = new JObject { ["Gain"] = 0.55, ["WorkingDistance"] = 4.0e-3 };
                levels[2]["Optics"] = new JObject { ["Gain"] = 0.6, ["WorkingDistance"] = 4.05e-3 };
            });
            TestWorld.Run(world, world.CreateJobParameters("align-energy"));

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            Assert.Equal(new[] { "3 -> 5 kV" }, HighVoltages(world));
            var start = world.AcquisitionManager.Records.First(r => r.StartsWith("Optical settings set"));
            // The contrast equals level 2's Gain and the working distance equals its
            // WorkingDistance. Brightness, not given in the level's optics, comes out as 0.5.
            Assert.Equal(0.6, Value(start, "Contrast"), 6);
            Assert.Equal(4.05e-3, Value(start, "WD"), 9);
            Assert.Equal(0.5, Value(start, "Brightness"), 6);
            var sent = Sent(world).Single();
            Assert.Contains("energy 2", sent);
            Assert.Contains("Focus=OKd", sent);
            // Focus corrects the 4.05 mm start back to within 20 um of 4 mm.
            Assert.InRange(Value(sent, "WD"), 3.98e-3, 4.02e-3);
            var files = Files(world).Select(Path.GetFileName).ToList();
            Assert.Contains("step3_e02_a.tif", files);
            Assert.Contains("step3_e02_b.tif", files);
            Assert.Contains("final_5000eV.tif", files);
        }

        [Fact]
        public void AutofunctionsRunInTheirFixedOrderUpdateTheOpticalSettingsAndSaveDiagnosticsWhenAsked()
        {
            // AutofunctionRecords is static and shared, so it is cleared first and only this run's
            // autofunctions are counted.
            AutofunctionRecords.Clear();
            var world = TestWorld.Create(p => p["Sem"]["AppSettings"] = new JObject { ["AFLib_SaveDiagnosticsImages"] = true });
            var job = (AutofunctionsJobParameters)world.CreateJobParameters("autofunctions");
            TestWorld.Run(world, job);

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            // listed as Focus, Contrast & Brightness, Stigmator, Fine Position Alignment; Position Alignment is Local only
            Assert.Equal(new[] { "Contrast & Brightness", "Focus", "Stigmator", "Fine Position Alignment" },
                AutofunctionRecords.All.Select(r => r.Name));
            Assert.InRange(job.WorkOpticalSettings.WD.Value, 3.98e-3, 4.02e-3);
            Assert.NotNull(job.WorkOpticalSettings.Contrast);
            Assert.NotNull(job.WorkOpticalSettings.Stigmator);
            var images = Files(world).Where(f => Path.GetFileName(f).StartsWith("img_")).ToList();
            // Every grabbed image is saved as a diagnostics file, no more and no fewer.
            Assert.Equal(AutofunctionRecords.All.Sum(r => r.ImagesGrabbed), images.Count);
            // Entry 1 of the run order is Focus, and its images sit in the folder named 04_Focus.
            Assert.Equal(AutofunctionRecords.All[1].ImagesGrabbed, images.Count(f => f.Contains("04_Focus")));
            // each autofunction is given its own diagnostics folder
            Assert.Equal(images.Select(Path.GetDirectoryName).Distinct().OrderBy(f => f),
                Directory.GetDirectories(world.Project.DataFolderPath, "??_*", SearchOption.AllDirectories).OrderBy(f => f));
        }

        [Fact]
        public void AFailedAutofunctionFailsTheJobWithItsNameAndIsReportedByTheEnergyAlignment()
        {
            // the sample far away: the view is the featureless holder, nothing to focus on (large images: noise averages out)
            var world = TestWorld.Create(p =>
            {
                p["Microscope"]["SampleCenter"] = new JArray(5e-3, 0);
                p["TileLayers"][0]["TilePixelWidth"] = 512;
                p["TileLayers"][0]["TilePixelHeight"] = 384;
                p["TileLayers"][0]["Autofunctions"] = JArray.Parse("[{ Name: 'Focus', Full: true }]");
            });
            var job = (AutofunctionsJobParameters)world.CreateJobParameters("autofunctions");
            // The working distance is kept before the run so it can be compared afterwards.
            var workingDistance = job.WorkOpticalSettings.WD;
            TestWorld.Run(world, job);
            Assert.Equal(1, TestWorld.Count(world, "Job stopped"));
            Assert.Equal(workingDistance, job.WorkOpticalSettings.WD); // a failed autofunction's settings are not taken
            Assert.Equal("Failed autofunctions: Focus", world.Director.LastErrorMessage);
            // The microscope is left at 4.15 mm after the failed focus.
            Assert.EndsWith("-> 4.15000 mm", world.Microscope.Records.Last(r => r.StartsWith("working distance")));

            // The same world is reused. Because the first job stopped, the single "Job completed"
            // belongs to this alignment, which finishes even though Focus fails.
            TestWorld.Run(world, world.CreateJobParameters("align-energy"));
            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            Assert.Contains("Focus=fail", Sent(world).Single());
        }

        [Fact]
        public void AligningTypeSelectorPicksByTypeTileListAndTileAndAlignEnergiesSkipsWhenNothingIsPicked()
        {
            var list = Guid.NewGuid();
            var world = TestWorld.Create(p =>
            {
                p["TileLayers"][0]["Autofunctions"] = JArray.Parse(
                    "[{ Name: 'Focus', Full: true }, { Name: 'Contrast & Brightness', Brief: true, Once: true }," +
                    " { Name: 'Stigmator', Local: true, Once: true }, { Name: 'Lens Alignment', SelectedTileListGuid: '" + list + "' }]");
                p["TileLayers"][0]["SelectedTileLists"] = JArray.Parse("[{ Guid: '" + list + "', Tiles: [{ Column: 1, Row: 0 }] }]");
            });
            var parameters = world.ProjectHelper.GetTilesetParameters(world.Layer(null));
            var lists = parameters.AutofunctionSelectedTilesLists;
            // Applies the selector's predicate for the given type to every autofunction of Layer A
            // at tile (column, 0) and returns the names it picks.
            string[] Picked(AligningType type, IList<ISelectedTileList> tileLists, int column) => parameters.AutofunctionsDefinitions
                .Where(af => AligningHelper.AligningTypeSelector[type](af, tileLists, new TileCoord { Column = column, Row = 0 }))
                .Select(af => af.Name).ToArray();

            Assert.Equal(new[] { "Focus" }, Picked(AligningType.Full, lists, 1));
            Assert.Equal(new[] { "Contrast & Brightness" }, Picked(AligningType.Brief, lists, 1));
            Assert.Equal(new[] { "Stigmator" }, Picked(AligningType.Local, lists, 1));
            Assert.Equal(new[] { "Contrast & Brightness" }, Picked(AligningType.Once, lists, 1));
            Assert.Equal(new[] { "Lens Alignment" }, Picked(AligningType.CustomTileList, lists, 1));
            // Tile (0, 0) is not in the selected list, so the custom list picks nothing there.
            Assert.Empty(Picked(AligningType.CustomTileList, lists, 0));
            // Without tile lists the custom-list autofunction is not picked and no error is
            // raised.
            Assert.Empty(Picked(AligningType.CustomTileList, null, 1));
            Assert.Equal(new[] { "Stigmator", "Lens Alignment" }, Picked(AligningType.LocalAndCustomTileList, lists, 1));
            Assert.Equal(new[] { "Stigmator" }, Picked(AligningType.LocalAndCustomTileList, lists, 0));
            // A list that lacks the autofunction's guid makes the selector throw instead of
            // skipping.
            var unknown = Assert.Throws<ArgumentException>(() => Picked(AligningType.CustomTileList, new List<ISelectedTileList>(), 1));
            Assert.Equal("Unknown tile list requested.", unknown.Message);

            // nothing picked for Brief on layer B: the alignment ends at once
            var layer = world.Layer("Layer B");
            TestWorld.Run(world, new AlignEnergiesJobParameters(AligningType.Brief, world.Tileset(layer))
            {
                Autofunctions = world.ProjectHelper.GetTilesetParameters(layer).AutofunctionsDefinitions
            });
            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            // No grab record, no synchronizer initialization and no file show that the job did
            // nothing before completing.
            Assert.DoesNotContain(world.Microscope.Records, r => r.StartsWith("imaging: grab"));
            Assert.DoesNotContain(world.Synchronizer.Records, r => r.Contains("Initialization"));
            Assert.Empty(Files(world));
        }

        [Fact]
        public void IllustrationImagesFollowTheAligningOrderCorrectedByRegistrationAgainstTheReferenceEnergy()
        {
            var world = TestWorld.Create(p =>
            {
                foreach (var level in p["TileLayers"][0]["Mea"]["EnergyLevels"])
                {
                    // All levels share one working distance, so the image shift per kilovolt is
                    // the only difference between energies.
                    level["Optics"] = new JObject { ["WorkingDistance"] = 4.0e-3 };
                }
                p["Microscope"]["ImageShiftPerKilovolt"] = new JArray(300e-9, -200e-9);
            });
            TestWorld.Run(world, world.CreateJobParameters("illustration"));

            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            Assert.Equal(new[] { "3 -> 1.5 kV", "1.5 -> 5 kV", "5 -> 3 kV" }, HighVoltages(world));
            // the image moves by the shift per kilovolt away from 3 kV; the correction moves it back
            var corrections = world.AcquisitionManager.Records.Where(r => r.StartsWith("Correction applied"))
                .Select(r => Regex.Match(r, @"new \[([^;]+); ([^\]]+)\]").Groups).ToList();
            // Only the two energies other than the 3 kV reference get a correction.
            Assert.Equal(2, corrections.Count);
            // 1.5 kV lies 1.5 kV below 3 kV, so the image moves by -1.5 x (300, -200) nm and the
            // correction is (450, -300) nm. 5 kV lies 2 kV above, giving (-600, 400) nm. The
            // checks allow 40 nm either way.
            var expected = new[] { new[] { 450e-9, -300e-9 }, new[] { -600e-9, 400e-9 } };
            for (var i = 0; i < 2; i++)
            {
                Assert.InRange(double.Parse(corrections[i][1].Value, CultureInfo.InvariantCulture), expected[i][0] - 40e-9, expected[i][0] + 40e-9);
                Assert.InRange(double.Parse(corrections[i][2].Value, CultureInfo.InvariantCulture), expected[i][1] - 40e-9, expected[i][1] + 40e-9);
            }
            var files = Files(world).Select(Path.GetFileName).ToList();
            // One JPEG per energy, named by its energy in eV.
            Assert.Equal(3, files.Count(f => Regex.IsMatch(f, @"^final_\d+eV\.jpg$")));
        }

        private static List<string> Sent(MeaHost.HostWorld world)
        {
            // Results sent to the synchronizer are the records starting with "Energy settings".
            return world.Synchronizer.Records.Where(r => r.StartsWith("Energy settings")).ToList();
        }

        internal static IEnumerable<string> HighVoltages(MeaHost.HostWorld world)
        {
            // Removes everything up to the first space at or after index 14, leaving the "a -> b
            // kV" text of each voltage change.
            return world.Microscope.Records.Where(r => r.StartsWith("high voltage")).Select(r => r.Substring(r.IndexOf(' ', 14) + 1));
        }

        private static double Value(string record, string name)
        {
            // The value must follow a space and "name=" and may hold only digits, '-', '.' and
            // 'E'. With no match, the empty group makes double.Parse throw.
            return double.Parse(Regex.Match(record, " " + name + @"=([-0-9.E]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static string[] Files(MeaHost.HostWorld world)
        {
            var folder = world.Project.DataFolderPath;
            // Returns an empty array when the data folder was never created, as in a job that
            // wrote nothing.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
        }
    }
}
