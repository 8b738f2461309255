// Stand-in for the host application (Maps / Perseus): an annotation layer (here the surface analysis area used for debris checking).
using System;
using Maps.Plugins.Data;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Common.Quantities;

namespace Maps.Plugins.Interfaces
{
    /// <summary>A rectangle on the stage built from the project file's surface analysis area.</summary>
    public class AnnotationLayer : IAnnotationLayer
    {
        private readonly double centreX;
        private readonly double centreY;

        public AnnotationLayer(SurfaceAnalysisAreaData data)
        {
            Guid = data.Guid;
            DisplayName = data.Name;
            centreX = data.X;
            centreY = data.Y;
            Width = new Length(data.Width);
            Height = new Length(data.Height);
            Rotation = new Angle(data.Rotation * Math.PI / 180.0);
        }

        public Guid Guid { get; }
        public string DisplayName { get; }
        public Angle Rotation { get; }
        public Length Width { get; }
        public Length Height { get; }

        /// <summary>The centre of the area on the stage.</summary>
        public Position GetTransformedOrigin()
        {
            return new Position(centreX, centreY);
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
