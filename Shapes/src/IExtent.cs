using System;
using System.Windows;

namespace Shapes
{
  /// <summary>
  /// Implmented by a generic shape to allow access to its spatial extents. 
  /// </summary>
  public interface IExtent
  {
      double MinX { get; }

      double MinY { get; }

      double MaxX { get; }

      double MaxY { get; }

      /// <summary>
      /// In this library, derived shapes compute it on first read and cache it.
      /// </summary>
      Rect BoundingBox { get; }

      //** Event BoundingBoxChanged
      //**
      //** Member event declaration for the BoundingBoxChanged event handler
      //**
      event EventHandler BoundingBoxChanged;

  }
}
