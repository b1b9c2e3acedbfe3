/*
 * Holds one LandXML surface boundary: its type, state, labels and path of points. It adds checks
 * for whether the boundary can add to or cut from a surface, and builds a display label from its
 * name, state and description.
 */
using System.Collections.Generic;
using System.Text;
using CommonLib.HelperCode;

namespace ControlGradeDesign.HelperCode.LandXML
{
	public class Boundary
	{
		public SurfaceBoundaryType Type;
		public bool EdgeTrim;
		public string Name = string.Empty;
		public string Description = string.Empty;
		public StateType State;
		public List<XYZPoint> Path = new List<XYZPoint>();

		/// <summary>
		/// A path needs at least three points; a null path is not valid.
		/// </summary>
		public bool Valid => Path?.CountIsGreaterOrEqualTo(3) ?? false;
		/// <summary>
		/// Only Outer and Island boundaries count as additive, and Void as subtractive.
		/// Each also needs a valid path.
		/// </summary>
		public bool ValidAdditive => (Type == SurfaceBoundaryType.Outer || Type == SurfaceBoundaryType.Island) && Valid;
		public bool ValidSubtractive => (Type == SurfaceBoundaryType.Void) && Valid;

		public string DisplayName
		{
			get
			{
				// For example, Name "B1", State Proposed and Description "edge" give "B1
				// (Proposed): edge". With Existing and a blank description the label is just "B1".
				var builder = new StringBuilder();

				builder.Append(Name);

				if (State != StateType.Existing)
					builder.Append(" (").Append(State.ToString()).Append(")");

				if (!string.IsNullOrWhiteSpace(Description))
					builder.Append(": ").Append(Description);

				return builder.ToString();
			}
		}
	}
}
