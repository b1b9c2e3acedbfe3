/*
 * Base for the drawable shapes: MinX, MinY, MaxX and MaxY are all read from the virtual
 * BoundingBox, which here is a zero-size Rect at the origin, and the subclasses that cache a box
 * call RaiseBoundsChanged when they rebuild it.
 */
using System;
using System.Windows;
using System.Collections.Generic;

namespace Shapes
{
    public class Shape : IShape, IExtent
    {
        public int Id { get; set; }
        public string ShapeName { get; set; }
        public double MinX { get { return BoundingBox.X; } }
        public double MinY { get { return BoundingBox.Y; } }
        public double MaxX { get { return BoundingBox.X + BoundingBox.Width; } }
        public double MaxY { get { return BoundingBox.Y + BoundingBox.Height; } }
        public List<Tuple<string, string>> Attributes { get; set; }
        public bool DisplayLabel { get; set; }
        public virtual Rect BoundingBox { get => new Rect(); }

        public event EventHandler BoundingBoxChanged;
        public void RaiseBoundsChanged() {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null to invoke.
            EventHandler handler = BoundingBoxChanged;
            if (handler != null) {
                handler(this, new EventArgs());
            }
        }
    }
}
