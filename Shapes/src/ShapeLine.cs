/*
 * Stores a straight line segment with its pen settings and derives a bounding rectangle padded for
 * line width, caching it until either endpoint is reassigned.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
	//**
	//** Class ShapeLine.cs
	//**
	//** Methods and data members to store and describe a Line
	//**
	public class ShapeLine : Shape
	{
		private Point _startPoint;
		private Point _endPoint;
		public Color LineColor = Colors.Black;
		public double LineWidth = 1.0;
		public DashStyle Dash = DashStyles.Solid;
		public PenLineCap EndCap = PenLineCap.Square;
		Rect _boundingBox = Rect.Empty;

		public ShapeLine()
		{ }

		/// <summary>
		/// Optional zIndex is stored in Id, and a null dash becomes solid; the endpoints go through
		/// their setters, so the cache starts empty.
		/// </summary>
		public ShapeLine(Point startPoint, Point endPoint, Color lineColor, double lineWidth, DashStyle dash = null, PenLineCap endCap = PenLineCap.Flat, string name = null, int zIndex = 0)
		{
			StartPoint = startPoint;
			EndPoint = endPoint;
			LineColor = lineColor;
			LineWidth = lineWidth;
			ShapeName = name;
			Dash = dash ?? DashStyles.Solid;
			EndCap = endCap;
      Id = zIndex;
		}

		public Point StartPoint
		{
			get
			{
				return _startPoint;
			}
			set
			{
				_startPoint = value;
				// Clearing the cache makes the next BoundingBox read recompute the box and raise
				// the bounds event; nothing is raised at the moment the point is set.
				_boundingBox = Rect.Empty;
			}
		}

		public Point EndPoint
		{
			get
			{
				return _endPoint;
			}
			set
			{
				_endPoint = value;
				_boundingBox = Rect.Empty;
			}
		}

		public override Rect BoundingBox
		{
			get
			{
				if (_boundingBox.IsEmpty)
				{
					double x1 = StartPoint.X < EndPoint.X ? StartPoint.X : EndPoint.X;
					double y1 = StartPoint.Y < EndPoint.Y ? StartPoint.Y : EndPoint.Y;
					double spanX = Math.Abs(EndPoint.X - StartPoint.X);
					double spanY = Math.Abs(EndPoint.Y - StartPoint.Y);
					// Padding by half the width on each side covers the stroke: start (2,8), end
					// (6,3) and width 2 give x1 2, y1 3, spans 4 and 5, so Rect(1,2,6,7).
					_boundingBox = new Rect(x1 - LineWidth / 2, y1 - LineWidth / 2, spanX + LineWidth, spanY + LineWidth);
					RaiseBoundsChanged();
				}
				return _boundingBox;
			}
		}
	}
}
