/*
 * Selects the area inside a polygon given as a flat array of coordinates, through the shared
 * selection control, after saving the prior selections for Undo.
 */
using System.Collections.Generic;
using ControlLayerManagement.Models;
using ControlRegionSelection;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectPolygonArea : SelectAction
	{
		/// <summary>
		/// Coordinates are stored as alternating x,y values.
		/// </summary>
		private double[] _coordinates;
		protected SelectionType _selectionType;

		private static string[] ARGUMENT_NAMES = new string[] { "layers", "coordinates", "selectionType" };

		public SelectPolygonArea(LayerVariablesCollection layersCollection, double[] coordinates, SelectionType selectionType) :
			base(layersCollection)
		{
			if (coordinates == null)
				throw new System.ArgumentNullException("No coordinates selected");

			// Six values is the minimum because it gives three points, the smallest polygon.
			if (coordinates.Length < 6)
				throw new System.ArgumentNullException("Insufficient coordinates selected.");

			_coordinates = coordinates;
			_selectionType = selectionType;
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, coordinates, selectionType.ToString() });
		}

		public override bool Execute()
		{
			SaveState();
			// Integer division drops an odd trailing value; for example, 7 values give 3 points
			// and the last value is ignored.
			int count = _coordinates.Length / 2;
			var points = new List<System.Windows.Point>(count);
			for (int index = 0; index < count; index++)
			{
				// Point i takes x from index 2i and y from 2i+1, so {0,0,10,0,10,5} gives (0,0),
				// (10,0) and (10,5).
				var x = _coordinates[index * 2];
				var y = _coordinates[index * 2 + 1];
				points.Add(new System.Windows.Point(x, y));
			}
			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.SelectPolygonArea(_layersCollection, points, _selectionType);

			return true;
		}
	}
}
