/*
 * Holds serializable cutting state: the constructor fills in defaults, and each call to
 * UpdateAfterSingleCut moves the feed position forward by one slice thickness and counts one more
 * plane.
 */
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    [DataContract]
    [KnownType(typeof(CuttingSettings))]
    public class CuttingSettings
    {
        public CuttingSettings()
        {
            CuttingThickness_nm = ConfigurationDefaults.DefaultCuttingThickness_nm();
            KnifeParkingPosition = 000e-6;
            KnifeBeforeCutPosition = 2e-3;
            KnifeAfterCutPosition = 1e-3;
            CuttingVelocity = ConfigurationDefaults.DefaultCuttingVelocity();
            FeedLastCuttingPosition = 100e-6;
            NumberOfPlannedCuts = 5;
            IndexOfLastCuttedPlane = 000;
            StartingCutPlane = 000;
        }

        [DataMember]
        public double CuttingThickness_nm { get; set; }

        [DataMember]
        public double KnifeParkingPosition { get; set; }

        [DataMember]
        public double KnifeBeforeCutPosition { get; set; }

        /// <summary>
        /// Only code in this assembly can set this, so outside callers can only read it.
        /// </summary>
        [DataMember]
        public int StartingCutPlane { get; internal set; }

        [DataMember]
        public double KnifeAfterCutPosition { get; set; }

		[DataMember]
		public double CuttingVelocity { get; set; }

		[DataMember]
		public double FeedLastCuttingPosition { get; set; }

        [DataMember]
        public int NumberOfPlannedCuts { get; set; }

        [DataMember]
        public int IndexOfLastCuttedPlane { get; set; }

        public void UpdateAfterSingleCut()
		{
            // Thickness is in nanometres, so 1e-9 turns it into metres: a 40 nm cut from the
            // default 100e-6 gives 100.04e-6.
            FeedLastCuttingPosition += (CuttingThickness_nm * 1e-9); // [m]
            // Starting from the default 0, this reads 5 after five calls.
            IndexOfLastCuttedPlane += 1;
		}

	}
}
