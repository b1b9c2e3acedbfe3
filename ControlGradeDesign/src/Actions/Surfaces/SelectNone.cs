/*
 * Clears the selections on the layers through the shared selection control, after saving the prior
 * selections for Undo.
 */
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectNone : SelectAction
	{
		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection" };

		public SelectNone(LayerVariablesCollection layersCollection) :
			base(layersCollection)
		{
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection});
		}

		public override bool Execute()
		{
			this.SaveState();

			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.SelectNone(_layersCollection);

			return true;
		}
	}
}
