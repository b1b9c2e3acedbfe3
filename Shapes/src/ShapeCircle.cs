using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Shapes
{
	//**
	//** Class ShapeCircle.cs
	//**
	//** Methods and data members to store and describe a Circle
	//**
	//**************************************************************************
	public class ShapeCircle : Shape
	{
		/// <summary>
		/// Left empty so the first read of BoundingBox computes it; after that the stored value is
		/// returned until Center changes.
		/// </summary>
		Rect _boundingBox = Rect.Empty;

		public ShapeCircle()
		{
			X = 0;
			Y = 0;
			Radius = 3;
			FillBrush = new SolidColorBrush(Colors.Gray);
			ShapeName = string.Empty;
		}

    /// <summary>
    /// Sets only a fill, so BoundaryBrush stays null and BoundaryWidth stays 0.
    /// </summary>
    public ShapeCircle(Point center, float radius, SolidColorBrush fillBrush, string name)
    {
      X = center.X;
      Y = center.Y;
      Radius = radius;
      FillBrush = fillBrush;
      ShapeName = name;
    }

    public ShapeCircle(double x, double y, float radius, SolidColorBrush fillBrush, string name)
    {
      X = x;
      Y = y;
      Radius = radius;
      FillBrush = fillBrush;
      ShapeName = name;
    }

    /// <summary>
    /// Sets only a boundary, so FillBrush stays null.
    /// </summary>
    public ShapeCircle(Point center, float radius, SolidColorBrush boundaryBrush, float boundaryWidth, string name)
    {
      Center = center;
      Radius = radius;
      BoundaryBrush = boundaryBrush;
      BoundaryWidth = boundaryWidth;
      ShapeName = name;
    }

    public ShapeCircle(Point center, float radius, SolidColorBrush fillBrush, SolidColorBrush boundaryBrush, float boundaryWidth, string name = null, int id = 0)
    {
      Center = center;
      Radius = radius;
      FillBrush = fillBrush;
      BoundaryBrush = boundaryBrush;
      BoundaryWidth = boundaryWidth;
      ShapeName = name;
      Id = id;
    }
    //**
    //** X
    //**
    //** X Ordinate of the center of the circle
    //**
    public double X { get; set; }

    //**
    //** Y
    //**
    //** Y Ordinate of the center of the circle
    //**
    public double Y { get; set; }
    public Point Center
    {
      get
      {
        // Built from X and Y on every read, so changing the returned Point does not move the
        // circle.
        return new Point(X, Y);
      }
      set
      {
        // Assigns only when the center differs, leaving X and Y untouched for an equal value.
        if (Center != value)
        {
          X = (Double)value.X;
          Y = (Double)value.Y;
          _boundingBox = Rect.Empty;
        }
      }
    }

    //**
    //** Radius
    //**
    //**Radius of the circle
    //**
    public float Radius { get; set; }

    public bool RadiusIsUtm { get; set; }

    //**
    //** FillBrush
    //**
    //** Fill color of circle.
    //**
	public SolidColorBrush FillBrush { get; set; }

    //**
    //** BoundaryBrush
    //**
    //** Color of Boundary.
    //**
	public SolidColorBrush BoundaryBrush { get; set; }

    //**
    //** BoundaryWidth
    //**
    //** Width of Boundary.
    //**
	public float BoundaryWidth { get; set; }

		//** WPF does not have a method that provides a bounding box of
		//** a circle so we generate one as we need this information often
		//** while sketching -- caching it where needed
		//**
		//** BoundingBox is defined by the radius + the Boundary width
		//**
		public override Rect BoundingBox
		{
			get
			{
				if (_boundingBox.IsEmpty)
				{
          // The boundary width is added in full to the radius. Example: center (10,10), radius 3,
          // width 1 gives adjusted radius 4 and Rect(6,6,8,8).
          var adjustedRadius = Radius + BoundaryWidth;
					_boundingBox = new Rect(X - adjustedRadius, Y - adjustedRadius, 2 * adjustedRadius, 2 * adjustedRadius);
					// Raised only when the box is computed, not on later cached reads.
					RaiseBoundsChanged();
				}
				return _boundingBox;
			}
		}
  }
}
