// Stand-in for the host SEM plug-in: Plugin.SEM.Infrastructure.Performance
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace Plugin.SEM.Infrastructure.Performance
{
    public static class Profiler
    {
        private static readonly ConcurrentDictionary<string, TimeSpan> lastDurations = new ConcurrentDictionary<string, TimeSpan>();

        // How long the last measurement of each name took (for printing).
        public static IReadOnlyDictionary<string, TimeSpan> LastDurations => new Dictionary<string, TimeSpan>(lastDurations);

        public static IDisposable Log(string name)
        {
            return new Measurement(name ?? string.Empty);
        }

        private sealed class Measurement : IDisposable
        {
            private readonly string name;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private bool disposed;

            public Measurement(string name)
            {
                this.name = name;
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                stopwatch.Stop();
                lastDurations[name] = stopwatch.Elapsed;
            }
        }
    }
}
