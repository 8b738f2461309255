namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    using Rendario.Applications.Perseus.Base.Types;
    using Rendario.Common.Quantities;
    using global::Plugin.SEM.Interfaces;

    /// <summary>This is a limited copy of the SemJobParameters used for transfering focus information to maps</summary>
    public class FocusSettings
    {
        /// <summary>
        /// This class only stores values. It enforces no relation between the strategy, the flags
        /// and the data fields.
        /// </summary>
        public FocusStrategy CurrentFocusStrategy { get; set; }

        public bool UseFocalPlane { get; set; }

        public Length FixedFocusValue { get; set; }

        public IFocusInterpolationData FocusInterpolationData { get; set; }

        public Position FixedFocusPosition { get; set; }

        public IFocusStackingData FocusStackingData { get; set; }

        public bool FocalPlaneAvailable { get; set; }
    }
}
