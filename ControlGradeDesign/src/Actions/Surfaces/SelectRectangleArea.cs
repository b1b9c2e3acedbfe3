/*
 * Selects an axis-aligned rectangle through the shared selection control, after saving the prior
 * selections for Undo.
 */
using ControlLayerManagement.Models;
using ControlRegionSelection;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectRectangleArea : SelectAction
	{
		protected double _x;
		protected double _y;
		protected double _width;
		protected double _height;
		protected SelectionType _selectionType;

		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection", "x", "y", "width", "height", "selectionType" };

		public SelectRectangleArea(LayerVariablesCollection layersCollection, double x, double y, double width, double height, SelectionType selectionType) :
			base(layersCollection)
		{
			_x = x;
			_y = y;
			_width = width;
			_height = height;
			_selectionType = selectionType;
			// The selection type is recorded in the script as its enum name.
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, x, y, width, height, selectionType.ToString() });
		}

		public override bool Execute()
		{
			this.SaveState();

			// x and y become the Rect's top-left corner. WPF Rect throws ArgumentException if the
			// width or height is negative.
			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.SelectRectangleArea(_layersCollection, new System.Windows.Rect(_x, _y, _width, _height), _selectionType);

			return true;
		}
	}
}
