using System;

namespace Shapes
{
	//** Enum Direction.cs
	//**
	//** Enumerates the four compass corners.
	//** 
	public enum Direction
	{
		/// <summary>
		/// Corner names only. The order gives NW 0, NE 1, SW 2 and SE 3.
		/// </summary>
		NW,
		NE,
		SW,
		SE
	}

}
