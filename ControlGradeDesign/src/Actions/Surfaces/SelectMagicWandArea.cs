/*
 * Selects an area by magic wand from one point through the shared selection control, after saving
 * the prior selections for Undo.
 */
using ControlLayerManagement.Models;
using ControlRegionSelection;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectMagicWandArea : SelectAction
	{
		protected double _x;
		protected double _y;
		protected SelectionType _selectionType;

		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection", "x", "y", "selectionType" };

		public SelectMagicWandArea(LayerVariablesCollection layersCollection, double x, double y, SelectionType selectionType) : base(layersCollection)
		{
			_x = x;
			_y = y;
			_selectionType = selectionType;
			// The selection type is recorded in the script as its enum name.
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, x, y, selectionType.ToString() });
		}

		public override bool Execute()
		{
			this.SaveState();

			// The stored coordinates become a WPF Point; how the selection type is applied is left
			// to the control.
			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.SelectMagicWandArea(_layersCollection, new System.Windows.Point(_x, _y), _selectionType);

			return true;
		}
	}
}
