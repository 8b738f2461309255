/*
 * Runs jobs end to end through a TestWorld host and checks the engine's state changes, job
 * outcomes and the order of microscope actions. Each test builds a fresh world, runs parameters
 * made by name through TestWorld.Run, then reads the text records left by the microscope,
 * synchronizer and director. Stop, StopBeforeCut and Abort are fired mid-run by StopAtFirst, which
 * hooks the microscope's Recorded event and runs its action on the first matching record. Order is
 * checked by comparing list indexes: one record's index must be lower than another's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Plugin.SEM.Microscope;
using Xunit;

namespace MEA.Tests
{
    public class EngineTests
    {
        [Fact]
        public void StartedJobRunsToCompletionWithAutoZeroBeamShiftOffMeanwhile()
        {
            var world = TestWorld.Create();
            var states = new System.Collections.Concurrent.ConcurrentQueue<JobState>(); // the engine reports its last states after the director is idle
            // The handler reads Engine.State when the event is raised, so the queue keeps every
            // state seen in turn rather than only the final one.
            world.Engine.StateChanged += (s, e) => states.Enqueue(world.Engine.State);

            TestWorld.Run(world, world.CreateJobParameters("snapshot"));

            Assert.Contains(JobState.Running, states);
            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            var microscope = world.Microscope.Records.ToList();
            var off = microscope.FindIndex(r => r.Contains("auto-zero beam shift off"));
            // The off >= 0 check matters because FindIndex returns -1 when nothing matches, and -1
            // would also pass the "before the first grab" comparison.
            Assert.True(off >= 0 && off < microscope.FindIndex(r => r.Contains("imaging: grab")));
            // Only the last auto-zero record is checked, so switching it off during the job is
            // allowed as long as the job ends by switching it back on.
            Assert.Contains("auto-zero beam shift on", microscope.Last(r => r.Contains("auto-zero")));
            Assert.True(world.Microscope.Stage.UseAutoZeroBeamShift);
        }

        [Fact]
        public void StopAbortsAnOrdinaryJobButOnlyPausesSbfi()
        {
            var world = TestWorld.Create();
            // Stop fires during the first grab of a preview; fewer than four grab records shows
            // the job ended before grabbing every tile, and the director counts it as stopped.
            StopAtFirst(world, "imaging: grab", () => world.Engine.Stop());
            TestWorld.Run(world, world.CreateJobParameters("preview"));
            Assert.Equal(1, TestWorld.Count(world, "Job stopped"));
            Assert.True(world.Microscope.Records.Count(r => r.Contains("imaging: grab")) < 4);

            world = TestWorld.Create();
            // For SBFI the same Stop after the first cut lets the job finish as completed with
            // exactly one cut, and the synchronizer reports it as not stopped by the user.
            StopAtFirst(world, "cut 1 made", () => world.Engine.Stop());
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            Assert.Equal(1, ((MicrotomeSlicer)world.Microscope.Slicer).CutCount);
            Assert.Equal(1, TestWorld.Count(world, "Job completed"));
            Assert.Contains(world.Synchronizer.Records, r => r.Contains("SBFI job stopped (by user: False)"));
        }

        [Fact]
        public void StopBeforeCutEndsSbfiAfterItsCutAndAbortStopsIt()
        {
            var world = TestWorld.Create();
            // StopBeforeCut also ends after one cut, but it is recorded as stopped by the user,
            // unlike the plain Stop above.
            StopAtFirst(world, "cut 1 made", () => world.Engine.StopBeforeCut());
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            Assert.Equal(1, ((MicrotomeSlicer)world.Microscope.Slicer).CutCount);
            Assert.Contains(world.Synchronizer.Records, r => r.Contains("SBFI job stopped (by user: True)"));

            world = TestWorld.Create();
            // Abort ends SBFI as "Job stopped" rather than completed, still after one cut.
            StopAtFirst(world, "cut 1 made", () => world.Engine.Abort());
            TestWorld.Run(world, world.CreateJobParameters("sbfi"));
            Assert.Equal(1, TestWorld.Count(world, "Job stopped"));
            Assert.Equal(1, ((MicrotomeSlicer)world.Microscope.Slicer).CutCount);
        }

        [Fact]
        public void FailuresAreReportedWithTheInnermostCauseAndSkipOnParameterMismatch()
        {
            // A 9000 pixel tile width for layer B is set in the project JSON before the world is
            // built, so the acquire job fails at the scan generator.
            var world = TestWorld.Create(p => p["TileLayers"][1]["TilePixelWidth"] = 9000);
            TestWorld.Run(world, world.CreateJobParameters("acquire", "Layer B"));
            Assert.Equal(1, TestWorld.Count(world, "Job stopped"));
            Assert.Contains("outside what the scan generator can do", world.Director.LastErrorMessage);
            // Polled with WaitFor rather than read once, until two SkipJob=True records exist.
            Assert.True(TestWorld.WaitFor(() => TestWorld.Count(world, "SkipJob=True") == 2));
        }

        [Fact]
        public void JobToolsRunsThePostActionWhenThePreemptedJobEnds()
        {
            var world = TestWorld.Create();
            var tools = world.Plugin.JobTools;
            var changes = 0;
            var activeDuringJob = false;
            var postActions = new List<bool>();
            tools.CurrentJobChanged += (s, e) => changes++;
            world.Microscope.Recorded += text => activeDuringJob |= text.Contains("imaging: grab") && tools.IsSomeJobActive;

            // The post action records IsSomeJobActive at the moment it runs; the expected list {
            // false } shows it ran once, after the job was no longer active.
            tools.EnqueueAndStartSingleJob((Plugin.SEM.Interfaces.ISemJobParameters)world.CreateJobParameters("snapshot"),
                () => postActions.Add(tools.IsSomeJobActive));
            Assert.True(world.Director.WaitUntilIdle(TimeSpan.FromSeconds(60)));
            tools.Enqueue((Plugin.SEM.Interfaces.ISemJobParameters)world.CreateJobParameters("snapshot"));
            Assert.True(world.Director.WaitUntilIdle(TimeSpan.FromSeconds(60)));

            Assert.True(activeDuringJob);
            Assert.Equal(new[] { false }, postActions);
            Assert.False(tools.IsSomeJobActive);
            // Four CurrentJobChanged events over the two jobs run here: the single job and the
            // queued one.
            Assert.Equal(4, changes);
            Assert.Equal(2, TestWorld.Count(world, "Job completed"));
        }

        /// <summary>
        /// Interlocked.Exchange sets done to 1 and returns the old value, so only the first
        /// matching record runs the action, even if Recorded is raised again or from another
        /// thread; the handler stays subscribed but does nothing afterwards.
        /// </summary>
        private static void StopAtFirst(MeaHost.HostWorld world, string record, Action action)
        {
            var done = 0;
            world.Microscope.Recorded += text =>
            {
                if (text.Contains(record) && System.Threading.Interlocked.Exchange(ref done, 1) == 0)
                {
                    action();
                }
            };
        }
    }
}
