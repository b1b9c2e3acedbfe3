/*
 * Inverts the current selections on the layers through the shared selection control, after saving
 * the prior selections for Undo.
 */
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectInvert : SelectAction
	{
		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection" };

		public SelectInvert(LayerVariablesCollection layersCollection) :
			base(layersCollection)
		{
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection});
		}

		public override bool Execute()
		{
			this.SaveState();

			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.InvertSelections(_layersCollection);

			return true;
		}
	}
}
