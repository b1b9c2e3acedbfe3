using System.Windows;
using System.Windows.Input;

namespace Shapes
{
	//**
	//** ShapeMouseEventArgs.cs
	//**
	//** Methods and data members for data reported by mouse
	//** - Used to provide IShape as a special Shape type.
	//**
	//** Used only in WPF. This is a special Class to pass event arguments
	//** from the OnMouseEvents of individual Shapes to the event handler 
	//** and with the "sending" Shape included. This class was created 
	//** because we don't know the actual shape type (Polygon, Point etc.) 
	//** being handled.
	//**
	public class ShapeMouseEventArgs
	{
		/// <summary>
		/// Carries the sending shape with the WPF mouse data, since the handler sees only IShape.
		/// </summary>
		public IShape Shape;
		public MouseEventArgs MouseEventArgs;

		public ShapeMouseEventArgs()
		{ }
	}

	//**
	//** OnShapeMouseButtonEventArgs.cs
	//**
	//** Methods and data members for data reported by mouse
	//** - Used to provide IShape as a special Shape type.
	//**
	//** Used only in WPF. This is a special Class to pass event arguments
	//** from the OnMouseEvents of individual Shapes to the event handler 
	//** and with the "sending" Shape included. This class was created 
	//** because we don't know the actual shape type (Polygon, Point etc.) 
	//** being handled.
	//**
	public class OnShapeMouseButtonEventArgs
	{
		/// <summary>
		/// The button counterpart of ShapeMouseEventArgs, with the sending shape attached.
		/// </summary>
		public IShape Shape;
		public MouseButtonEventArgs MouseButtonEventArgs;

		public OnShapeMouseButtonEventArgs()
		{ }
	}
}
