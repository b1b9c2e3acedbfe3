/*
 * Stores an open sequence of points with pen settings and computes a bounding rectangle that grows
 * point by point and is then padded for line width. The box is cached and cleared only when the
 * Points array is replaced, so edits made inside the existing array leave the old box in place.
 * Recomputation happens on the next read of BoundingBox, which also raises the bounds event.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Shapes
{
  //**
  //** Class ShapePolyLine.cs
  //**
  //** Methods and data members to store and describe a ShapePolyLine
  //** 
  public class ShapePolyLine : Shape
  {
    private Point[] _points;
    public Color LineColor = Colors.Black;
    public double LineWidth = 1.0;
    public DashStyle Dash = DashStyles.Solid;
    public float Tension;
    public PenLineCap EndCap;
    Rect _boundingBox = Rect.Empty;

    public ShapePolyLine()
    { }

    /// <summary>
    /// When all six arguments are passed, this overload is chosen over the one below because it has
    /// no optional parameters, so dash is stored as given, even null, and Id is not set.
    /// </summary>
    public ShapePolyLine(Point[] points, Color lineColor, double lineWidth,
                        DashStyle dash, PenLineCap endCap, string name)
    {
      Points = points;
      LineColor = lineColor;
      LineWidth = lineWidth;
      ShapeName = name;
      Dash = dash;
      EndCap = endCap;
    }

    public ShapePolyLine(Point[] points, Color lineColor, double lineWidth,
                        DashStyle dash = null, PenLineCap endCap = PenLineCap.Flat, string name = null, int zIndex = 0)
    {
      Points = points;
      LineColor = lineColor;
      LineWidth = lineWidth;
      ShapeName = name;
      Dash = dash ?? DashStyles.Solid;
      EndCap = endCap;
      Id = zIndex;
    }
    //**
    //** Points (property)
    //**
    //** Contains all the points defining the PolyLine as a Point Array
    //**
    //** <returns>Point[] of all points in the PolyLine</returns> 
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

    //**
    //** BoundingBox
    //**
    //** Returns a Rect defining the bounding rectangle for the polyline
    //**
    //*
    public override Rect BoundingBox
    {
      get
      {
        // At least two points are needed; otherwise the empty box is returned and the computation
        // is retried on every read.
        if (_boundingBox.IsEmpty && _points.Length > 1)
        {
          // The seed box sits at the first point with size LineWidth; the loop then moves its
          // edges out to cover each later point.
          _boundingBox = new Rect(_points[0], new Size(LineWidth, LineWidth));

          for (int i = 1; i < _points.Length; ++i)
          {
            if (_points[i].X < _boundingBox.X)  //Left
            {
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
          // Shift by half the width and widen by the full width: points (0,0) and (10,5) with
          // width 2 grow the seed to width 10 and height 5, giving Rect(-1,-1,12,7).
          _boundingBox = new Rect(new Point(_boundingBox.X - LineWidth / 2, _boundingBox.Y - LineWidth / 2),
                                new Size(_boundingBox.Width + LineWidth, _boundingBox.Height + LineWidth));
          RaiseBoundsChanged();
        }
        return _boundingBox;
      }
    }

  }
}
