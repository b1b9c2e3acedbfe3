/*
 * Grows the current selections by a given amount through the shared selection control, after
 * saving the prior selections for Undo.
 */
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectionExpand : SelectAction
	{
		protected int _amount;

		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection", "amount" };

		public SelectionExpand(LayerVariablesCollection layersCollection, int amount) :
			base(layersCollection)
		{
			_amount = amount;
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, amount });
		}

		public override bool Execute()
		{
			this.SaveState();

			// The amount is passed through as given; there is no range check here.
			ctrlGradeDesign.Instance.CtrlRegionSelectButtons.ExpandSelections(_layersCollection, _amount);

			return true;
		}
	}
}
