// ReSharper disable InconsistentNaming

using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class DebrisTryRemoveParameters : JobParameters
    {
        /// <summary>
        /// The defaults are knife positions in metres, try 0, and zero feed and thickness. With try
        /// 0 the knife job falls back to 30 nm clearing offsets.
        /// </summary>
        public DebrisTryRemoveParameters()
        {
            IndexOfTryOfDebrisRemoving = 0;
            KnifeBeforeCutPosition = 0.018;
            KnifeAfterCutPosition = 0.016;
            FeedLastCuttingPosition = 0;
            SliceThicknessInJob = 0;
        }

        public int IndexOfTryOfDebrisRemoving { get; set; }

        public double KnifeBeforeCutPosition { get; set; }

        public double KnifeAfterCutPosition { get; set; }

        /// <summary>
        /// Feed position in metres. The knife job returns the feed here and uses it as the base for
        /// its clearing and safe positions.
        /// </summary>
        public double FeedLastCuttingPosition { get; set; }

        public double SliceThicknessInJob { get; set; }
    }
}
