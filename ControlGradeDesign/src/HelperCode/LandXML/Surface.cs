/*
 * Holds one LandXML surface: points keyed by integer, faces as integer arrays, its boundaries and
 * an optional output grid, with a validity check and a mapping from state to surface type.
 */
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.HelperCode.LandXML
{
	internal class Surface
	{
		public string Name = string.Empty;
		public string Description = string.Empty;
		public StateType State;
		public Dictionary<int, XYZPoint> Points = new Dictionary<int, XYZPoint>();
		public List<int[]> Faces = new List<int[]>();
		public List<Boundary> Boundaries = new List<Boundary>();
		public double[,] OutGrid;

		/// <summary>
		/// Valid only with at least one face and at least three points.
		/// </summary>
		public bool Valid => Faces.Any() && Points.CountIsGreaterOrEqualTo(3);

		/// <summary>
		/// Only Proposed maps to a design surface; every other state, including Existing, maps to
		/// the original surface.
		/// </summary>
		public SurfaceType StateToType => (State != StateType.Proposed) ? SurfaceType.OriginalSurface : SurfaceType.DesignSurface;
	}
}
