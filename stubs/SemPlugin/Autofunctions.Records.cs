// Stand-in for the maker's autofunction library: a record of the autofunction runs, for the example to print
using System;
using System.Collections.Generic;
using Plugin.SEM.Interfaces.DataStructures;

namespace Plugin.SEM.Autofunctions
{
    public class AutofunctionRecord
    {
        public AutofunctionRecord(string name, string className, string tilesetName, int energyIndex, AutofunctionResult result,
            string summary, int imagesGrabbed, TimeSpan duration)
        {
            Name = name;
            ClassName = className;
            TilesetName = tilesetName;
            EnergyIndex = energyIndex;
            Result = result;
            Summary = summary;
            ImagesGrabbed = imagesGrabbed;
            Duration = duration;
        }

        public string Name { get; }
        public string ClassName { get; }
        public string TilesetName { get; }
        public int EnergyIndex { get; }
        public AutofunctionResult Result { get; }
        /// <summary>What was measured and set, e.g. "WD 4.3000 mm -> 4.0010 mm".</summary>
        public string Summary { get; }
        public int ImagesGrabbed { get; }
        public TimeSpan Duration { get; }

        public override string ToString()
        {
            return $"{Name} [{ClassName}] {TilesetName} energy {EnergyIndex}: {Result}, {ImagesGrabbed} images, {Summary}";
        }
    }

    /// <summary>Every finished autofunction run, in order (thread safe).</summary>
    public static class AutofunctionRecords
    {
        private static readonly List<AutofunctionRecord> records = new List<AutofunctionRecord>();
        private static readonly object locker = new object();

        public static event EventHandler<AutofunctionRecord> Added;

        public static IReadOnlyList<AutofunctionRecord> All
        {
            get
            {
                lock (locker)
                {
                    return records.ToArray();
                }
            }
        }

        public static void Clear()
        {
            lock (locker)
            {
                records.Clear();
            }
        }

        internal static void Add(AutofunctionRecord record)
        {
            lock (locker)
            {
                records.Add(record);
            }
            Added?.Invoke(null, record);
        }
    }
}
