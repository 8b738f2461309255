// Stand-ins' common part: what a stand-in (host, SEM plug-in, microscope) received, kept in order for the example host to print.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Data
{
    /// <summary>The records of a stand-in: a thread-safe list of lines and an event raised with each new one.</summary>
    public abstract class Recorder
    {
        private readonly List<string> records = new List<string>();

        /// <summary>Raised with each new record, on the thread that made it.</summary>
        public event Action<string> Recorded;

        public IReadOnlyList<string> Records
        {
            get
            {
                lock (records)
                {
                    return records.ToArray();
                }
            }
        }

        protected internal void Record(string record)
        {
            lock (records)
            {
                records.Add(record);
            }
            Recorded?.Invoke(record);
        }
    }
}
