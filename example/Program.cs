/*
 * Console entry point. It checks the arguments, builds a HostWorld, hooks every recorded event and
 * engine event to timestamped output, and reports the job's estimate. It then queues the job and
 * starts a background thread that forwards typed commands to the engine. The main thread waits for
 * the director to become idle. It then prints the last completed or stopped record and the
 * data-folder files that changed during the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Plugins.Data;
using Plugin.SEM.Autofunctions;

namespace MeaHost
{
    /// <summary>
    /// The host's part in one console program: loads a project, starts the MEA plug-in on the stand-ins, starts the
    /// named job through the job director, passes stop / pause / abort / stop-before-cut typed on standard input to
    /// the engine, and prints what the engine reports and what the stand-ins receive.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Engine events, the command-reader thread and the main thread all print, so writes are
        /// serialized through this lock.
        /// </summary>
        private static readonly object ConsoleLock = new object();

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !HostWorld.JobNames.Contains(args[1]))
            {
                Console.Error.WriteLine("usage: MeaHost <project.json> <job> [tile layer]");
                Console.Error.WriteLine("jobs: " + string.Join(", ", HostWorld.JobNames));
                // Exit code 2 marks a usage error; a normal run returns 0.
                return 2;
            }

            var project = ProjectFile.Load(args[0]);
            var world = new HostWorld(project);
            Print("project", $"{args[0]}; data folder {project.DataFolderPath}");

            // Handlers are attached before the job is queued, so messages from the start of the
            // job are not missed.
            world.Director.Recorded += text => Print("host", text);
            world.Dialogs.Recorded += text => Print("dialog", text);
            world.TileLayers.ForEach(layer => layer.Recorded += text => Print(layer.DisplayName, text));
            world.Microscope.Recorded += text => Print("microscope", text);
            world.AcquisitionManager.Recorded += text => Print("acquisition", text);
            world.Synchronizer.Recorded += text => Print("to host UI", text);
            AutofunctionRecords.Added += (sender, record) => Print("autofunction", record.ToString());

            var engine = world.Engine;
            // Starting at -1 makes the first progress report print even when it is 0 %.
            var lastProgress = -1;
            engine.StateChanged += (sender, e) => Print("engine", "state " + engine.State);
            engine.CurrentActivityDescriptionChanged += (sender, e) => Print("engine", "activity: " + engine.CurrentActivityDescription);
            engine.ProgressChanged += (sender, e) =>
            {
                var percent = (int)(engine.Progress * 100);
                // Exchange stores the new percent and returns the previous one, so only a change
                // in the truncated whole percent prints. For example, 0.123 gives 12 and prints,
                // and a following 0.127 also gives 12 and is skipped.
                if (percent != Interlocked.Exchange(ref lastProgress, percent))
                {
                    Print("engine", $"progress {percent} %");
                }
            };
            engine.Completed += (sender, e) => Print("engine", "COMPLETED");
            engine.Stopped += (sender, e) => Print("engine", "STOPPED");
            engine.Error += (sender, e) => Print("engine", $"ERROR: {e.Exception.Message} (error: {e.IsError}, skip job: {e.SkipJob})");

            // A listing taken before the job, compared with one taken after it.
            var before = Files(project.DataFolderPath);
            var parameters = world.CreateJobParameters(args[1], args.Length > 2 ? args[2] : null);
            // Only parameters that derive from JobBase get the estimate; .Result blocks until the
            // estimate finishes.
            if (parameters is Maps.Plugins.Data.Job.JobBase job)
            {
                var size = job.EstimateDataSpaceNeededAsync(CancellationToken.None).Result;
                Print("job", $"{job.DisplayName}: can be started {job.CanBeStarted}, error: {job.ErrorMessage ?? "none"}, warning: {job.WarningMessage ?? "none"}, "
                    + $"data size {size.Expected} bytes expected ({size.Minimum} - {size.Maximum})");
            }
            world.Director.QueueJob(parameters);
            // As a background thread, the reader does not keep the process alive once Main
            // returns.
            new Thread(() => ReadCommands(world)) { IsBackground = true }.Start();
            // Waits at most one hour; the result of the wait is not checked, so the outcome is
            // printed either way.
            world.Director.WaitUntilIdle(TimeSpan.FromHours(1));

            Print("outcome", world.Director.Records.LastOrDefault(r => r.Contains("completed") || r.Contains("stopped")) ?? "no job ended");
            // Entries include size and write time, so Except also lists an existing file whose
            // size or time changed.
            foreach (var file in Files(project.DataFolderPath).Except(before).OrderBy(f => f))
            {
                Print("file written", file);
            }
            return 0;
        }

        private static string[] Files(string folder)
        {
            // A missing folder gives an empty listing instead of an exception.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => $"{f} ({new FileInfo(f).Length} bytes, {File.GetLastWriteTimeUtc(f):HH:mm:ss.fff})").ToArray()
                : new string[0];
        }

        private static void ReadCommands(HostWorld world)
        {
            string line;
            // ReadLine returns null at end of input, which ends the loop and the thread.
            while ((line = Console.In.ReadLine()) != null)
            {
                switch (line.Trim())
                {
                    case "stop": world.Engine.Stop(); break;
                    case "pause": world.Engine.Pause(); break;
                    case "abort": world.Engine.Abort(); break;
                    case "stop-before-cut": world.Engine.StopBeforeCut(); break;
                    // Blank lines are skipped silently, and unknown commands skip the confirmation
                    // below.
                    case "": continue;
                    default: Print("host", $"unknown command '{line}' (stop, pause, abort, stop-before-cut)"); continue;
                }
                Print("host", $"'{line.Trim()}' passed to the engine");
            }
        }

        private static void Print(string source, string text)
        {
            lock (ConsoleLock)
            {
                // Local time with milliseconds, followed by the source in brackets.
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{source}] {text}");
            }
        }
    }
}
