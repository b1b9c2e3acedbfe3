using System;
using System.Windows;

namespace Shapes
{
	//**
	//** Enum PointTypes.cs
	//**
	//** Defines a set of names for the point drawings that supported
	//** 
	public enum PointTypes
	{
		/// <summary>
		/// Marker styles for point drawings; None means no marker.
		/// Stored as numbers, so new members are appended after Plus.
		/// </summary>
		None, Circle, Box, Triangle, Cross, Plus,
		Star, PlusCircle, PlusSquare, Octagon,
		UpPointingTriangle, DownPointingTriangle, LeftPointingTriangle, RightPointingTriangle,
		ArrowDown
	}

	//**
	//** Enum ShapeTypes.cs
	//**
	//** Defines a set of names for the shapes supported
	//** 
	public enum ShapeTypes
	{
		/// <summary>
		/// The enum order fixes each member's integer value, so reordering changes any stored
		/// numbers.
		/// </summary>
		Box,
			Point,
			Circle,
			CircleArc,
			Square,
			Rect,
			Line,
			Polyline,
			Polygon,
			PolygonFromPolyLine,
			PolygonWithHolesFromPolyLine,
			FilledPolygonFromPolyLine,
		Text
	}

}
