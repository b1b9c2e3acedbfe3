/*
 * Selects everything in the collection through the shared selection control, with or without
 * background, after saving the prior selections for Undo.
 */
using ControlLayerManagement.Models;
using ControlRegionSelection;

namespace ControlGradeDesign.Actions.Surfaces
{
	public class SelectAll : SelectAction
	{
		protected bool _includeBackground;

		private static string[] ARGUMENT_NAMES = new string[] { "layersCollection", "includeBackground" };

		public SelectAll(LayerVariablesCollection layersCollection, bool includeBackground) : base(layersCollection)
		{
			_includeBackground = includeBackground;
			_Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, includeBackground });
		}

		public override bool Execute()
		{
			this.SaveState();

			ctrlRegionSelectButtons control = ctrlGradeDesign.Instance.CtrlRegionSelectButtons;

			// The flag picks between the two select-all variants on the control.
			if (_includeBackground)
				control.SelectAllIncludingBackground(_layersCollection);
			else
				control.SelectAll(_layersCollection);

			return true;
		}
	}
}
