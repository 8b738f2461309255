// Stand-in for the host SEM plug-in: the focal reference plane service (focus at a stage position from a plane through a reference focus).
using Rendario.Common.Quantities;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Plugin.SEM.Interfaces
{
    /// <summary>The plane through the reference position and focus, with the given slopes (working distance change per meter of X and Y); flat by default.</summary>
    public class FocalReferencePlaneService : IFocalReferencePlaneService
    {
        public FocalReferencePlaneService(double slopeX = 0, double slopeY = 0)
        {
            SlopeX = slopeX;
            SlopeY = slopeY;
        }

        public double SlopeX { get; set; }
        public double SlopeY { get; set; }

        public Length GetFocus(Position stagePosition, Position referencePosition, Length referenceFocus)
        {
            double dx = stagePosition.X.HasValue && referencePosition.X.HasValue ? stagePosition.X.Value.Meters - referencePosition.X.Value.Meters : 0;
            double dy = stagePosition.Y.HasValue && referencePosition.Y.HasValue ? stagePosition.Y.Value.Meters - referencePosition.Y.Value.Meters : 0;
            return new Length(referenceFocus.Meters + SlopeX * dx + SlopeY * dy);
        }
    }
}
