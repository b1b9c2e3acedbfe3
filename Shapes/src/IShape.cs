using System;
using System.Collections.Generic;
using System.Windows;

namespace Shapes
{
  //**
  //** Class IShape.cs
  //**
  //** Interface for generic shape functionality
  //**
  public interface IShape : IExtent
  {

    /// <summary>
    /// Set by the shape constructors that take an id; the default is 0.
    /// </summary>
    int Id { get; set; }

    string ShapeName { get; set; }

    /// <summary>
    /// Name and value pairs as string tuples.
    /// </summary>
    List<Tuple<string, string>> Attributes { get; set; }

    bool DisplayLabel { get; set; }

  }
}
