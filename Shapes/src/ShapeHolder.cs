/*
 * Pairs an IShape with a ShapeTypes value; both are public, settable fields.
 */
using System;
using System.Windows;

namespace Shapes
{
	public class ShapeHolder 
	{
		public ShapeTypes Type;
		public IShape Shape;

		public ShapeHolder( ShapeTypes type, IShape shape )
		{
			Type = type;
			Shape = shape;
		}
	}
}
