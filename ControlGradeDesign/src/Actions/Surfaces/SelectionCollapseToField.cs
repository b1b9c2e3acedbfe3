/*
 * Collapses the current selections to fields through the shared selection control, after saving
 * the prior selections for Undo.
 */
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectionCollapseToField : SelectAction
	{
		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection" };

		public SelectionCollapseToField(LayerVariablesCollection layersCollection) :
			base(layersCollection)
		{
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection });
		}

		public override bool Execute()
		{
			this.SaveState();

			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.CollapseSelectionsToFields(_layersCollection);

			return true;
		}
	}
}
