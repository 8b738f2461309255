using System;
using System.IO;
using System.Linq;
using MeaHost;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MEA.Tests
{
    /// <summary>The example host on the sample project, made small (tiles of 128 x 96 pixels) and writing to a fresh folder.</summary>
    internal static class TestWorld
    {
        public static HostWorld Create(Action<JObject> change = null)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the folder holding MEA.sln, where the example
            // project lives.
            while (!File.Exists(Path.Combine(root, "MEA.sln")))
            {
                root = Path.GetDirectoryName(root);
            }
            var project = JObject.Parse(File.ReadAllText(Path.Combine(root, "example", "sample-project.json")));
            foreach (JObject layer in project["TileLayers"])
            {
                // Read the width before it is overwritten, and multiply before dividing so integer
                // division keeps the ratio: 1024 x 768 becomes 128 x 72.
                layer["TilePixelHeight"] = 96 * (int)layer["TilePixelHeight"] / (int)layer["TilePixelWidth"];
                layer["TilePixelWidth"] = 128;
                layer["PositionAlignment"] = new JObject { ["ResolutionWidth"] = 128, ["ImagesToTryBackwards"] = 2 };
            }
            project["SurfaceAnalysisArea"]["PixelSizeNm"] = 400;
            project["Sem"]["VsJob"]["NumberOfSlicesToPerform"] = 2;
            change?.Invoke(project);

            // A fresh folder per world, so runs never see each other's data.
            var folder = Path.Combine(Path.GetTempPath(), "mea-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            project["DataFolder"] = "data";
            var path = Path.Combine(folder, "project.json");
            File.WriteAllText(path, project.ToString());
            return new HostWorld(ProjectFile.Load(path));
        }

        /// <summary>Starts the job the way the host does and waits until the director is idle.</summary>
        public static void Run(HostWorld world, IJob job, int seconds = 120)
        {
            world.Director.QueueJob(job);
            Assert.True(world.Director.WaitUntilIdle(TimeSpan.FromSeconds(seconds)), "the job did not end in time");
        }

        /// <summary>Waits up to two seconds for a condition that events still on their way make true.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // Up to 100 checks 20 ms apart; the last call decides the result.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(20);
            }
            return condition();
        }

        public static int Count(HostWorld world, string text)
        {
            // Counts director records containing the text anywhere, not just at the start.
            return world.Director.Records.Count(r => r.Contains(text));
        }
    }
}
