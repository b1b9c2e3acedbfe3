using System.ComponentModel;

namespace CommonLib.HelperCode {
	//Enums for the GroundEditor and MapDrawing Locking
	//Explanation of the enum names:  The DEPTH of the dirt is always defined as a positive number,
	//  so a depth being "below" a targeted depth means neg. inputs, e.g. -6 when depth cut is set to 3
	//  would complete a trench 3" deeper than desired.  The LabelColor is what the the columns would
	//  show given Sign of Cut to Columns "-"

	/// <summary>
	/// The automatic locking behavior for the Ground Editor - binding lockstate to the editor 'locked' column
	/// </summary>
	public enum LockableEnum {
		/// <summary>
		/// Unlocked takes precedence over the global lock state. Depths are positive, so "at or
		/// below" a depth of 3 accepts -6, which cuts deeper than 3.
		/// </summary>
		[Description("Free")] Unlocked = 0, //free, not locked --> the 'Unlocked' enum will override the LockableJob.GlobalLockState enum.

		/// <summary>
		/// The sense is reversed between depth and cut: depth at or below the target equals cut at
		/// or above it.
		/// </summary>
		[Description("At or below")] LesserThan = 1, // depth is <= target or cut is >= target, label in culumns is "-" should be negative

		[Description("At or above")] GreaterThan = 2, // depth is >= targed or cut is <= target, label in columns is "+", should be positive

		[Description("Equal")] EqualTo = 3 // depth == target or cut == target, label in columns is "+/-".
	}

	/// <summary>
	/// These enumerations are used for LinesAndPolys to define lock-behaviour when used for dig depths/heights --> decides if they're added to terrainpoints, or if they're calculated based off of adjacent TerrainPointLists; This enum DOES NOT take over locking Lines and Polys when used for ABLines or Straight/CurvedLines.
	/// </summary>
	public enum LockEnum {
		/// <summary>
		/// Numbered from 0, unlike LockableEnum whose EqualTo is 3; the two enums do not match
		/// value for value.
		/// </summary>
		[Description("▼")]
		LesserThan = 0,

		[Description("▲")]
		GreaterThan = 1,

		[Description("=")]
		EqualTo = 2
	}
}
