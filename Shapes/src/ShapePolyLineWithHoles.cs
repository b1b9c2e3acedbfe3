using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Shapes
{
	//**
	//** Class ShapePolyLineWithHoles.cs
	//**
	//** Methods and data members to store and describe a ShapePolyLineWithHoles
	//** 
	public class ShapePolyLineWithHoles : Shape
	{
		//** PolyParts is a List<> of Point[] arrays one per polygon (poly)
    //** to be drawn.  These arrays may consist of a single point or multiple
    //** points.  In the latter case the list of points is assumed to wrap 
    //** around initial point.
    //**                              
    //** If the runtime points are arranged one of two ways.
    //**
    //**     Case 1: The List<> contains a array of points for each polygon full stop. 
    //**
    //**     Case 2: The Lsit<> contains an array of points for each polygon to be
    //**             drawn followed by Points which cut holes in those polygons.
    //**             Sets of Point[] holes follow the polygons in the order
    //**             in which they are to be used.
		private List<Point[]> _polyParts;
    /// <summary>
    /// Expected to hold one entry per element of PolyParts; nothing here checks the lengths match.
    /// </summary>
    public double[] PolyPartsAreas;  // Array of Area for each PolyPart
		public Color LineColor = Colors.Black;
		/// <summary>
		/// The default fill has alpha 0, so the shape is fully transparent unless a fill is passed
		/// in.
		/// </summary>
		public Brush Fill = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
		public double LineWidth = 1.0;
		public DashStyle Dash = DashStyles.Solid;
		public float Tension;
		public PenLineCap EndCap;
		Rect _boundingBox = Rect.Empty;

		public ShapePolyLineWithHoles()
		{ }

		public ShapePolyLineWithHoles(List<Point[]> polyParts, double[] polyPartsAreas, Color lineColor, double lineWidth, DashStyle dash, PenLineCap endCap, string name)
		{
			PolyParts = polyParts;
      PolyPartsAreas = polyPartsAreas;
			LineColor = lineColor;
			LineWidth = lineWidth;
			ShapeName = name;
			Dash = dash;
			EndCap = endCap;
		}

    public ShapePolyLineWithHoles(List<Point[]> polyParts, double[] polyPartsAreas, Color lineColor, Brush fill,
                        double lineThickness, DashStyle dash, PenLineCap endCap, string name, int id)
    {
      PolyParts = polyParts;
      PolyPartsAreas = polyPartsAreas;
      LineColor = lineColor;
      LineWidth = lineThickness;
      Fill = fill;
      ShapeName = name;
      Dash = dash;
      EndCap = endCap;
      Id = id;
    }
		//**
		//** PolyParts (property)
		//**
		//** Contains the point arrays of all parts as a List of Point Arrays
		//**
		//** <returns>List of Point[] of all parts</returns> 
		public List<Point[]> PolyParts
		{
			get
			{
				return _polyParts;
			}
			set
			{
				_polyParts = value;
				// Clearing the cache makes the next BoundingBox read recompute over every part.
				_boundingBox = Rect.Empty;
			}
		}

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
          // Requires a non-empty list whose first array has a point. The seed square sits at that
          // point.
          _boundingBox = new Rect(PolyParts[0][0], new Size(LineWidth, LineWidth));

          // Hole arrays are scanned like outer parts, so the box covers every point in the list.
          for (int i = 0; i < PolyParts.Count; ++i)
          {
            Point[] points = PolyParts[i];
            for (int j = 0; j < points.Length; ++j)
            {
              if (points[j].X < _boundingBox.X)  //Left
              {
                _boundingBox.Width += _boundingBox.X - points[j].X;
                _boundingBox.X = points[j].X;
              }
              // Right is X + Width, the same test the other shapes write out by hand.
              if (points[j].X > _boundingBox.Right) //Right
              {
                _boundingBox.Width = points[j].X - _boundingBox.X;
              }

              if (points[j].Y < _boundingBox.Y) //Top
              {
                _boundingBox.Height += _boundingBox.Y - points[j].Y;
                _boundingBox.Y = points[j].Y;
              }
              if (points[j].Y > (_boundingBox.Y + _boundingBox.Height)) //Bottom
              {
                _boundingBox.Height = points[j].Y - _boundingBox.Y;
              }
            }
          }
          // Pads by half the line width on every side, after all parts are scanned.
          _boundingBox = new Rect(new Point(_boundingBox.X - LineWidth / 2, _boundingBox.Y - LineWidth / 2),
                      new Size(_boundingBox.Width + LineWidth, _boundingBox.Height + LineWidth));
          RaiseBoundsChanged();
        }
        return _boundingBox;
      }
    }
  }
}
