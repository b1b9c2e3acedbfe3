/*
 * Stores a closed point outline with fill and pen settings and computes its bounding rectangle
 * lazily, caching it until Points is reassigned. The full constructor builds FillBrush from
 * fillColor, so both fields describe the same color.
 */
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
	//**
	//** Class ShapePolygon.cs
	//**
	//** Methods and data members to store and describe a Polygon
	//**
	public class ShapePolygon : Shape
	{
		private Point[] _points;
		public Color LineColor = Colors.Black;
		public Color FillColor = Colors.Transparent;
		public Brush FillBrush = new SolidColorBrush();
		public double LineWidth = 1.0;
		public DashStyle Dash = DashStyles.Solid;
		Rect _boundingBox = Rect.Empty;

		public ShapePolygon()
		{ }

		public ShapePolygon(Point[] points, Color fillColor, Color lineColor, double lineWidth, DashStyle dash, string name)
		{
			Points = points;
			FillColor = fillColor;
			FillBrush = new SolidColorBrush(fillColor);
			LineColor = lineColor;
			LineWidth = lineWidth;
			ShapeName = name;
			Dash = dash;
		}

		public Point[] Points
		{
			get
			{
				return _points;
			}
			set
			{
				_points = value;
				_boundingBox = Rect.Empty;
			}
		}


    //*************************************************************************
    //**           IExtent interface
    //*************************************************************************

    //**
    //** BoundingBox
    //**
    //** Returns a Rect defining the bounding rectangle for the polygon
    //**
    //*
    public override Rect BoundingBox
		{
			get
			{
				if (_boundingBox.IsEmpty)
				{
					// At least one point is required; the seed is a LineWidth square anchored at
					// the first point.
					_boundingBox = new Rect(_points[0],new Size(LineWidth,LineWidth));
					// With a single point, the padding and the bounds event are skipped, and the
					// unshifted seed square stays as the cached box.
					if (_points.Length > 1)
					{
						for ( int i = 1; i < _points.Length; ++i )
						{
							if (_points[i].X < _boundingBox.X)  //Left
							{
								// Moving the left edge out keeps the right edge fixed: a seed of
								// width 2 at x 0 and a point at x -3 give X -3 and width 5.
								_boundingBox.Width += _boundingBox.X - _points[i].X;
								_boundingBox.X = _points[i].X;
							}
							if (_points[i].X > (_boundingBox.X + _boundingBox.Width)) //Right
							{
								_boundingBox.Width = _points[i].X - _boundingBox.X;
							}

							if (_points[i].Y < _boundingBox.Y) //Top
							{
								_boundingBox.Height += _boundingBox.Y - _points[i].Y;
								_boundingBox.Y = _points[i].Y;
							}
							if (_points[i].Y > (_boundingBox.Y + _boundingBox.Height)) //Bottom
							{
								_boundingBox.Height = _points[i].Y - _boundingBox.Y;
							}
						}
						// Pads by half the line width on every side; the bounds event fires only
						// after this recomputation.
						_boundingBox = new Rect(new Point(_boundingBox.X - LineWidth/2,_boundingBox.Y - LineWidth/2), 
                                    new Size(_boundingBox.Width + LineWidth,_boundingBox.Height + LineWidth));
            RaiseBoundsChanged();
          }
				}
				return _boundingBox;
			}
		}
	}
}
