/*
 * Holds serializable settings for brief alignments, triggered either by a number of cuts or by
 * elapsed minutes, plus whether to check the surface after a cut. It also keeps timestamps of the
 * last job start and the last alignment, which the two Update methods set from the local clock.
 */
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    [DataContract]
    [KnownType(typeof(SBFISettings))]
    public class SBFISettings
    {
        public SBFISettings()
        {
            DoBriefAlignmentsAfterSeveralSlices = false;
            NumberOfCutsToDoBriefAlignments = 30;

            DoBriefAlignmentsAfterSeveralMinutes = false;
            // Both triggers start switched off, with defaults of 30 cuts and 300 minutes.
            NumberOfMinutesToDoBriefAlignments = 300;

            // Both timestamps start at DateTime.MaxValue and keep it until the matching Update
            // method stores the current time.
            LastTimeOfStartOfSBFIJob = DateTime.MaxValue;
            LastTimeOfDoingAligning = DateTime.MaxValue;

            CheckSurfaceAfterCut = true;
        }


        [DataMember]
        public bool DoBriefAlignmentsAfterSeveralSlices { get; set; }
        [DataMember]
        public int NumberOfCutsToDoBriefAlignments { get; set; }

        [DataMember]
        public bool DoBriefAlignmentsAfterSeveralMinutes { get; set; }
        [DataMember]
        public int NumberOfMinutesToDoBriefAlignments { get; set; }

        [DataMember]
        public DateTime LastTimeOfStartOfSBFIJob { get; set; }
        [DataMember]
        public DateTime LastTimeOfDoingAligning { get; set; }

        [DataMember]
        public bool CheckSurfaceAfterCut { get; set; }

        public void UpdateTimeOfLastAligning()
        {
            // DateTime.Now is local time, so a daylight-saving or clock change between two stamps
            // shifts the interval between them.
            LastTimeOfDoingAligning = DateTime.Now;
        }

        public void UpdateTimeOfLastStartOfSBFIJob()
        {
            LastTimeOfStartOfSBFIJob = DateTime.Now;
        }
    }
}
