using System.Windows;

namespace Shapes
{
	//**
	//** Class ShapeStructures.cs
	//**
	//** Methods and data members of minor interest
	//**
	public class ShapeStructures
	{


		/// <summary>
		/// Has no members; constructing it has no effect.
		/// </summary>
		public ShapeStructures()
		{ }



	}
}
