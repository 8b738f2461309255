/*
 * Moves the slicer knife and feed back and forth to sweep debris off the block face, then returns
 * them. SetAlgorithmSettings and SetParameters must run before Execute. Execute clamps the knife
 * targets to the slicer limits, computes two feed clearing positions below the last cutting
 * position, runs the configured number of cycles, then sends the knife to 0 and the feed back to
 * its cutting position. While the moves run, slicerInDanger is set, and the exception handlers use
 * it to drive the slicer to a safe position.
 */
using System;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class DebrisTryRemoveByKnifeJob : Job
    {
        #region Fields

        DebrisTryRemoveParameters Pars;
        IDebrisAnalysisSettings AlgSet;

        /// <summary>
        /// This is true from just before the first move until the knife is back at 0. The exception
        /// handlers act only while it is set.
        /// </summary>
        bool slicerInDanger = false;

        /// <summary>
        /// Knife range in metres. The defaults (left 0, right 0.02) hold only until
        /// ReadSlicerLimits overwrites both values.
        /// </summary>
        double knifeLimitLeft;
        double knifeLimitRight = 0.02;

        #endregion
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public DebrisTryRemoveByKnifeJob()
        {
            Name = "DebrisTryRemoveByKnifeJob";
            DisplayName = "Try remove debris by knife";
        }

        #endregion

        public void SetAlgorithmSettings(IDebrisAnalysisSettings aSettings)
        {
            AlgSet = aSettings;
        }

        public void SetParameters(DebrisTryRemoveParameters aPars)
        {
            Pars = aPars;
        }

        #region Main function

        protected override void Execute()
        {
            // Zero or negative moves end the job without touching the slicer.
            if (AlgSet.NumberOfKnifeMovesToRemoveDebris <= 0)
            {
                Log.Trace(this, "We will not try to remove debris!");
                return;
            }
            // read actual knife limits
            ReadSlicerLimits();
            SetActivityDescription("Trying to remove debris..");

            Log.Trace(this, $"       Let's try to remove debris by {AlgSet.NumberOfKnifeMovesToRemoveDebris} knife moves.");
            // compute safe distances:
            double knifeBefore = CorrectLimitsOfKnife(Pars.KnifeAfterCutPosition - (AlgSet.KnifeAfterCutMinusOffsetInMM * .001));
            double knifeAfter = CorrectLimitsOfKnife(Pars.KnifeBeforeCutPosition + (AlgSet.KnifeBeforeCutPlusOffsetInMM * .001));

            double feedChin = Pars.FeedLastCuttingPosition;
            double knifeStart = 0.00;


            try
            {
                slicerInDanger = true;
                // Both clearing positions are computed once, so every cycle of this attempt uses
                // the same feed heights.
                double feedPos = CalculateFeedClearingPositionInPlusDirection(Pars.IndexOfTryOfDebrisRemoving, feedChin);
                double feedNeg = CalculateFeedClearingPositionInMinusDirection(Pars.IndexOfTryOfDebrisRemoving, feedChin);

                // Each cycle moves the feed and then the knife twice, with an abort check after
                // every move.
                for (int i = 1; i <= AlgSet.NumberOfKnifeMovesToRemoveDebris; i++)
                {
                    Log.Trace(this, $"       Knife Cycle {i}/{AlgSet.NumberOfKnifeMovesToRemoveDebris}");

                    Log.Trace(this, $"         Moving Feed to clearing position (+) ({Pars.IndexOfTryOfDebrisRemoving}) at {feedPos * 1000:0.000000} [mm]");
                    MicroscopeManager.Slicer.MoveSlicerFeed(feedPos);
                    AbortionPoint();
                    Log.Trace(this, $"         Moving knife to {knifeAfter * 1000:0.000} [mm]");
                    MicroscopeManager.Slicer.MoveSlicerKnife(knifeAfter);
                    AbortionPoint();
                    Log.Trace(this, $"         Moving Feed to clearing position (-) ({Pars.IndexOfTryOfDebrisRemoving}) at {feedNeg * 1000:0.000000} [mm]");
                    MicroscopeManager.Slicer.MoveSlicerFeed(feedNeg);
                    AbortionPoint();
                    Log.Trace(this, $"         Moving knife to {knifeBefore * 1000:0.000} [mm]");
                    MicroscopeManager.Slicer.MoveSlicerKnife(knifeBefore);
                    AbortionPoint();
                }
                if (AlgSet.NumberOfKnifeMovesToRemoveDebris > 0)
                {
                    Log.Trace(this, $"         Moving knife to {knifeStart * 1000:0.000} [mm]");
                    // The knife returns to 0 before the flag is cleared, and only then does the
                    // feed go back to the cutting position.
                    MicroscopeManager.Slicer.MoveSlicerKnife(knifeStart);
                }
                slicerInDanger = false;

                // optional moving back
                Log.Trace(this, $"         Moving Feed back to {feedChin * 1000:0.000000} [mm]");
                MicroscopeManager.Slicer.MoveSlicerFeed(feedChin);

                SetResult(JobResult.OK(null));
            }
            catch (Exception exc)
            {
                // The failure is logged and rethrown. If it happened mid-move, slicerInDanger is
                // still set for the exception handlers.
                Log.Error(this, "Can't successfully perform knife and feed moves!");

                Log.Error(this, exc.Message ?? "");
                throw;
            }
        }

        /// <summary>
        /// Lowers the feed by a fixed 30 nm and never goes below 0.
        /// </summary>
        double CalculateFeedSafePosition(double actualFeed)
        {
            var cutThickness = 30e-9;  // value from original formula ...

            double safeFeedPos = actualFeed - 1 * cutThickness;

            if (safeFeedPos < 0)
                safeFeedPos = 0.00;

            return safeFeedPos;

        }
        /// <summary>
        /// Try n uses list entry n-1, and tries beyond the list reuse the last entry. An empty
        /// list, a try below 1 or a negative entry falls back to 30 nm. Example: with list [20,
        /// 50], try 3 uses 50 nm, so feed 0.001 m becomes 0.00099995 m. The result is clamped at 0.
        /// </summary>
        double CalculateFeedClearingPositionInPlusDirection(int debrisRemoveTry, double actualFeed)
        {
            double offsetNm = 30;// standard value

            double offsetNanometer = offsetNm;
            int tryIndex = debrisRemoveTry - 1;
            int countVal = AlgSet.FeedDownByNM_plusDirection.Count;

            if (tryIndex >= 0 && tryIndex < countVal)
            {
                offsetNanometer = AlgSet.FeedDownByNM_plusDirection[tryIndex];
            }
            if (countVal > 0 && tryIndex >= countVal)
            {
                offsetNanometer = AlgSet.FeedDownByNM_plusDirection[countVal - 1];
            }
            if (offsetNanometer < 0)
            {
                Log.Warning(this, "      Wrong settings (Debris clearing position offset is negative, this would corrupt sample; i will use 30nm under actual position)");
                offsetNanometer = offsetNm;
            }
            double onNanoMeters = 1e-9;
            double newFeed = actualFeed - (onNanoMeters * offsetNanometer);

            return Math.Max(0, newFeed);
        }
        /// <summary>
        /// Follows the same rules as the plus direction, using FeedDownByNM_minusDirection instead.
        /// </summary>
        double CalculateFeedClearingPositionInMinusDirection(int debrisRemoveTry, double actualFeed)
        {
            double offsetNm = 30; // standard value

            double offsetNanometer = offsetNm;
            int tryIndex = debrisRemoveTry - 1;
            int countVal = AlgSet.FeedDownByNM_minusDirection.Count;

            if (tryIndex >= 0 && tryIndex < countVal)
            {
                offsetNanometer = AlgSet.FeedDownByNM_minusDirection[tryIndex];
            }
            if (countVal > 0 && tryIndex >= countVal)
            {
                offsetNanometer = AlgSet.FeedDownByNM_minusDirection[countVal - 1];
            }
            if (offsetNanometer < 0)
            {
                Log.Warning(this, "      Wrong settings (Debris clearing position offset is negative, this would corrupt sample; i will use 30nm under actual position)");
                offsetNanometer = offsetNm;
            }

            double onNanoMeters = 1e-9;
            double newFeed = actualFeed - (onNanoMeters * offsetNanometer);

            return Math.Max(0, newFeed);

        }

        /// <summary>
        /// Clamps the position into [knifeLimitLeft, knifeLimitRight]. The left limit is checked
        /// first, so if the limits are inverted the left one wins.
        /// </summary>
        double CorrectLimitsOfKnife(double position)
        {
            if (position < knifeLimitLeft)
                return knifeLimitLeft;
            if (position > knifeLimitRight)
                return knifeLimitRight;
            return position;
        }
        void ReadSlicerLimits()
        {
            MicroscopeManager.Slicer.GetKnifePositionLimits(ref knifeLimitLeft, ref knifeLimitRight);
        }

        /// <summary>
        /// Lowers the feed one slice below the last cutting position and then a further 30 nm. Feed
        /// 0.001 m with a 5e-8 m slice ends at 0.00099992 m. The knife then goes to 0.
        /// </summary>
        void MakePositionSafeBeforeAbortionAndAbort()
        {
            double feedChin = Pars.FeedLastCuttingPosition;
            double sliceThick = Pars.SliceThicknessInJob;
            double actualFeed = feedChin - sliceThick;
            double feedPos = CalculateFeedSafePosition(actualFeed);
            double knifeMove = 0.00;
            Log.Trace(this, $"         SAFETY!!: Moving Feed to safe position at {feedPos * 1000:0.000000} [mm]");
            MicroscopeManager.Slicer.MoveSlicerFeed(feedPos);
            Log.Trace(this, $"         SAFETY!!: Moving knife to {knifeMove * 1000:0.000} [mm]");
            MicroscopeManager.Slicer.MoveSlicerKnife(knifeMove);
            slicerInDanger = false;
        }

        /// <summary>
        /// Both handlers act only while moves are in progress, so a failure after the knife has
        /// returned leaves the slicer where it is.
        /// </summary>
        protected override void AfterAbortException()
        {
            if (slicerInDanger)
                MakePositionSafeBeforeAbortionAndAbort();
        }
        protected override void AfterOtherException(Exception exc)
        {
            if (slicerInDanger)
                MakePositionSafeBeforeAbortionAndAbort();
        }
        #endregion


    }
}
